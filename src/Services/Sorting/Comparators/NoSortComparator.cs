using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting.Comparators
{
    /// <summary>
    /// Comparator for disabling sorting completely.
    /// Always returns zero to preserve the original order.
    /// </summary>
    public sealed class NoSortComparator : IOrderComparator
    {
        /// <summary>
        /// Returning zero for every pair only keeps the incoming order if the caller uses a stable
        /// sort.
        /// </summary>
        public string ModeCode => SortDefaults.NoSort;
        public string ModeName => "No sorting";
        public SortDirection? DefaultDirection => null;
        public bool SupportsDynamicReorder => false;
        public int Compare(KitchenOrder x, KitchenOrder y) => 0;

        public IReadOnlyList<SortModeParamSchema> ParamSchema { get; } = System.Array.Empty<SortModeParamSchema>();
    }
}
