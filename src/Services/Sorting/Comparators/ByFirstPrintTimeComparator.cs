/*
 * Orders kitchen orders by their earliest print time for the screen, then by order number, in a
 * direction fixed when the comparator is built. Compare first settles identical references,
 * matching Ids and null orders. It then compares the times, and only on a tie compares the
 * numbers. At each stage an order that has the key goes before one that lacks it, whatever the
 * direction. A time is missing when it has no value, and a number is missing when it is negative.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services.Sorting;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting.Comparators
{
    /// <summary>Sorts orders by MinPrintTimeForScreen (then Number).</summary>
    public sealed class ByFirstPrintTimeComparator : IOrderComparator
    {
        /// <summary>
        /// Set once in the constructor and never changed, so each instance sorts in one direction
        /// for its whole life.
        /// </summary>
        private readonly SortDirection _direction;

        /// <summary>
        /// Without an argument the comparator sorts ascending.
        /// </summary>
        public ByFirstPrintTimeComparator() : this(SortDirection.Asc)
        {
        }

        /// <summary>Always empty.</summary>
        public IReadOnlyList<SortModeParamSchema> ParamSchema { get; } = Array.Empty<SortModeParamSchema>();

        public ByFirstPrintTimeComparator(SortDirection direction)
        {
            _direction = direction;
        }

        public string ModeCode => SortDefaults.ByFirstPrintTime;
        public string ModeName => "By print time";
        public SortDirection? DefaultDirection => SortDirection.Asc;
        public bool SupportsDynamicReorder => false;

        public int Compare(KitchenOrder? x, KitchenOrder? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Two distinct objects with the same Id compare equal before any key is read, even if
            // their times or numbers differ.
            if (x != null && y != null && x.Id == y.Id) return 0;
            if (x == null && y == null) return 0;
            // Null orders sort after non-null ones in both directions.
            if (x == null) return 1;
            if (y == null) return -1;

            // Nulls last; direction applies only to non-null comparisons.
            var xHasTime = x.MinPrintTimeForScreen.HasValue;
            var yHasTime = y.MinPrintTimeForScreen.HasValue;

            if (xHasTime && yHasTime)
            {
                // Example: 10:00 against 10:05 gives -1, so ascending puts 10:00 first; in Desc
                // the sign flips to 1, so 10:05 comes first.
                var timeCmp = x.MinPrintTimeForScreen!.Value.CompareTo(y.MinPrintTimeForScreen!.Value);
                if (_direction == SortDirection.Desc)
                    timeCmp = -timeCmp;
                if (timeCmp != 0)
                    return timeCmp;
            }
            else
            {
                // Only one side has a time; that side goes first and the direction is not applied.
                if (xHasTime) return -1;
                if (yHasTime) return 1;
            }

            // Tie-break by order number (negative is treated as null).
            var xNumValid = x.Number >= 0;
            var yNumValid = y.Number >= 0;
            // Reached only when both times are equal or both are missing.
            if (xNumValid && yNumValid)
            {
                var numCmp = x.Number.CompareTo(y.Number);
                if (_direction == SortDirection.Desc)
                    numCmp = -numCmp;
                if (numCmp != 0)
                    return numCmp;
            }
            else
            {
                if (xNumValid) return -1;
                if (yNumValid) return 1;
            }

            // Both numbers are equal, or both are negative, after the times tied or were both
            // missing, so the sort algorithm decides the final order.
            return 0;
        }
    }
}
