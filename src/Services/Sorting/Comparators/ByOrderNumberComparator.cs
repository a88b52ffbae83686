/*
 * Orders kitchen orders by number, then by open time, in a direction fixed when the comparator is
 * built. Identical references, matching Ids and null orders are settled before any key is read. A
 * negative number counts as missing and sorts after every valid number in either direction. The
 * open-time tie-break treats DateTime.MinValue as no value. Unlike the number stage, it lets the
 * direction decide where missing times go.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services.Sorting;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting.Comparators
{
    /// <summary>Sorts orders by Number (then SortOrderOpenTime).</summary>
    public sealed class ByOrderNumberComparator : IOrderComparator
    {
        private readonly SortDirection _direction;

        public ByOrderNumberComparator() : this(SortDirection.Asc)
        {
        }

        /// <summary>Always empty.</summary>
        public IReadOnlyList<SortModeParamSchema> ParamSchema { get; } = Array.Empty<SortModeParamSchema>();

        public ByOrderNumberComparator(SortDirection direction)
        {
            _direction = direction;
        }

        public string ModeCode => SortDefaults.ByOrderNumber;
        public string ModeName => "By order number";
        public SortDirection? DefaultDirection => SortDirection.Asc;
        public bool SupportsDynamicReorder => false;

        public int Compare(KitchenOrder? x, KitchenOrder? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Distinct objects with the same Id compare equal, even when their numbers differ.
            if (x != null && y != null && x.Id == y.Id) return 0;
            if (x == null && y == null) return 0;
            if (x == null) return 1;
            if (y == null) return -1;

            // Nulls last; direction applies only to non-null comparisons.
            var xNumValid = x.Number >= 0;
            var yNumValid = y.Number >= 0;
            if (xNumValid && yNumValid)
            {
                // Example: numbers 5 and 12 give -1, so 5 comes first; in Desc the result is 1, so
                // 12 comes first.
                var cmp = x.Number.CompareTo(y.Number);
                if (_direction == SortDirection.Desc)
                    cmp = -cmp;
                if (cmp != 0)
                    return cmp;
            }
            else
            {
                // Nulls last (direction does not apply to nulls)
                if (xNumValid) return -1;
                // Only one side has a valid number; that side goes first in either direction.
                if (yNumValid) return 1;
            }

            // Tie-break by open time.
            var xOpen = NormalizeOpenTime(x.SortOrderOpenTime);
            var yOpen = NormalizeOpenTime(y.SortOrderOpenTime);
            // Nullable.Compare ranks a null below any value, so ascending puts orders with no open
            // time first, and the Desc sign flip moves them last.
            var timeCmp = Nullable.Compare(xOpen, yOpen);
            if (_direction == SortDirection.Desc)
                timeCmp = -timeCmp;
            if (timeCmp != 0)
                return timeCmp;

            return 0;
        }

        private static DateTime? NormalizeOpenTime(DateTime? time)
        {
            // DateTime.MinValue is the default of DateTime, so an unset time is ranked with
            // missing times rather than as the earliest real time.
            if (!time.HasValue || time.Value == DateTime.MinValue)
                return null;
            return time;
        }
    }
}
