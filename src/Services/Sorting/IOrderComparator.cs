using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    /// <summary>
    /// Comparator for orders based on a single sort rule.
    /// </summary>
    public interface IOrderComparator
    {
        /// <summary>
        /// Compares two orders according to this sort rule.
        /// </summary>
        int Compare(KitchenOrder x, KitchenOrder y);

        /// <summary>Unique mode code.</summary>
        string ModeCode { get; }

        /// <summary>Human-readable mode name.</summary>
        string ModeName { get; }

        /// <summary>Default direction. Null if absent.</summary>
        SortDirection? DefaultDirection { get; }

        /// <summary>Declares allowed params for this mode.</summary>
        IReadOnlyList<SortModeParamSchema> ParamSchema { get; }

        /// <summary>
        /// True if this comparator supports dynamic reordering.
        /// </summary>
        bool SupportsDynamicReorder { get; }
    }
}
