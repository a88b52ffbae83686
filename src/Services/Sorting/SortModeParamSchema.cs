/*
 * Plain data classes. The first describes one parameter of a sort mode, with its type, allowed
 * values, options, default and whether it is required. The second describes one option as a value
 * with a name.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    public class SortModeParamSchema
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public IReadOnlyList<string> AllowedValues { get; set; }

        public IReadOnlyList<SortModeParamOption> Options { get; set; }

        public object DefaultValue { get; set; }

        public bool Required { get; set; }
    }

    public class SortModeParamOption
    {
        public string Value { get; set; }

        public string Name { get; set; }
    }
}
