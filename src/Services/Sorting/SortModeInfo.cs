using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    /// <summary>
    /// Metadata about a sorting mode.
    /// </summary>
    public class SortModeInfo
    {
        /// <summary>Mode code (e.g. "byStatusTime").</summary>
        public string Code { get; set; } = null!;

        /// <summary>Display name (e.g. "By order number").</summary>
        public string Name { get; set; } = null!;

        /// <summary>Default direction: "asc" or "desc"; null if not supported.</summary>
        public string? DefaultDirection { get; set; }

        /// <summary>Parameter schema (UI metadata).</summary>
        public List<SortModeParamDescriptor>? ParamSchema { get; set; }
    }

    /// <summary>
    /// Param descriptor for SortModeInfo.ParamSchema.
    /// </summary>
    public class SortModeParamDescriptor
    {
        /// <summary>Param code (e.g. "statusOrder").</summary>
        public string Code { get; set; } = null!;

        /// <summary>Display name.</summary>
        public string Name { get; set; } = null!;

        /// <summary>Param type (e.g. "sortable-list").</summary>
        public string Type { get; set; } = null!;

        /// <summary>Allowed options; null if none.</summary>
        public List<string>? AllowedValues { get; set; }

        /// <summary>Default value as string.</summary>
        public string? DefaultValue { get; set; }
    }
}
