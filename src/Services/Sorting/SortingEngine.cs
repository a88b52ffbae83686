using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services.Sorting.Comparators;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    /// <summary>
    /// Sorting Engine takes comparators as IEnumerable{IOrderComparator} from DI.
    /// Resolves comparator by ModeCode; if unknown, uses noSort.
    /// </summary>
    public class SortingEngine
    {
        /// <summary>
        /// Keys are matched ignoring case, so "NoSort" and "noSort" resolve to the same comparator.
        /// </summary>
        private readonly Dictionary<string, IOrderComparator> _comparators;
        private readonly IOrderComparator _noSortFallback;
        private readonly IOrderComparatorFactory? _comparatorFactory;

        /// <summary>
        /// Creates the engine over the given comparators (from DI).
        /// Optionally accepts IOrderComparatorFactory to supply supported mode list.
        /// </summary>
        public SortingEngine(IEnumerable<IOrderComparator> comparators, IOrderComparatorFactory? comparatorFactory = null)
        {
            // Local default so the engine still works when the injected collection is null or
            // empty.
            IOrderComparator noSort = new NoSortComparator();
            _comparatorFactory = comparatorFactory;

            if (comparators == null)
            {
                PluginContext.Log.Error("[SortingEngine] DI returned null for IEnumerable<IOrderComparator>. Falling back to noSort.");
                _comparators = new Dictionary<string, IOrderComparator>(StringComparer.OrdinalIgnoreCase);
                _noSortFallback = noSort;
                return;
            }

            var list = comparators.ToList();
            if (list.Count == 0)
            {
                PluginContext.Log.Error("[SortingEngine] No comparators registered in DI. Falling back to noSort.");
                _comparators = new Dictionary<string, IOrderComparator>(StringComparer.OrdinalIgnoreCase);
                _noSortFallback = noSort;
                return;
            }

            _comparators = new Dictionary<string, IOrderComparator>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in list)
            {
                if (c == null)
                {
                    PluginContext.Log.Warn("[SortingEngine] Null comparator in DI collection, skipped.");
                    continue;
                }
                var modeCode = c.ModeCode;
                if (string.IsNullOrWhiteSpace(modeCode))
                {
                    PluginContext.Log.Warn($"[SortingEngine] Comparator {c.GetType().Name} has empty ModeCode, skipped.");
                    continue;
                }
                // First registration wins; later duplicates, including ones differing only by
                // case, are dropped.
                if (_comparators.ContainsKey(modeCode))
                {
                    PluginContext.Log.Warn($"[SortingEngine] Duplicate ModeCode '{modeCode}' - keeping first registration.");
                    continue;
                }
                _comparators[modeCode] = c;
            }

            PluginContext.Log.Info($"[SortingEngine] Initialized with {_comparators.Count} comparators: {string.Join(", ", _comparators.Keys)}");

            // Prefer the registered noSort so that a custom one in the collection is honoured.
            if (!_comparators.TryGetValue(SortDefaults.NoSort, out var resolved))
                resolved = new NoSortComparator();
            _noSortFallback = resolved;
        }

        /// <summary>Supported sort modes, taken from the dictionary.</summary>
        public IReadOnlyList<string> GetSupportedModes()
        {
            return _comparators.Keys.ToList();
        }

        /// <summary>
        /// Supported sort modes with metadata and param schema.
        /// Uses _comparatorFactory when available.
        /// </summary>
        public List<SortModeInfo> GetSupportedModeInfos()
        {
            // The factory's list takes priority because it carries the parameter schemas; the
            // dictionary path uses each comparator's own ParamSchema.
            if (_comparatorFactory != null)
                return _comparatorFactory.GetSupportedSortModes().ToList();

            return GetSupportedModes()
                .Select(code => GetComparator(code))
                .Where(c => c != null)
                .Select(c => new SortModeInfo
                {
                    Code = c!.ModeCode,
                    Name = c.ModeName,
                    DefaultDirection = c.DefaultDirection?.ToString().ToLowerInvariant(),
                    ParamSchema = c.ParamSchema?.Select(p => new SortModeParamDescriptor
                    {
                        Code = p.Code,
                        Name = p.Name,
                        Type = p.Type,
                        AllowedValues = p.AllowedValues?.ToList(),
                        DefaultValue = p.DefaultValue?.ToString()
                    }).ToList()
                })
                .ToList();
        }

        /// <summary>Resolve comparator: (1) by ModeCode from dictionary; (2) fallback via IOrderComparatorFactory if available; (3) noSort last-resort.</summary>
        /// <param name="modeCode">string may be null; then noSort is used.</param>
        public IOrderComparator GetComparator(string modeCode)
        {
            // Null, empty or whitespace mode codes go straight to noSort without logging a
            // warning.
            if (string.IsNullOrWhiteSpace(modeCode))
                return _noSortFallback;

            // 1. By ModeCode from dictionary (preferred path)
            if (_comparators.TryGetValue(modeCode, out var comparator))
                return comparator;

            // 2. Fallback via IOrderComparatorFactory
            if (_comparatorFactory != null)
            {
                // The factory returns noSort for codes it does not know, so a noSort result means
                // not found and falls through to the warning.
                var fromFactory = _comparatorFactory.Create(modeCode, "{}");
                if (fromFactory != null && fromFactory.ModeCode != SortDefaults.NoSort)
                    return fromFactory;
            }

            PluginContext.Log.Warn($"[SortingEngine] Unknown sortOrderMode '{modeCode}', falling back to noSort.");
            return _noSortFallback;
        }

        /// <summary>Resolve comparator with parameters.</summary>
        public IOrderComparator GetComparator(string modeCode, string sortOrderParams)
        {
            // With a factory present the dictionary is bypassed entirely, so comparators
            // registered only in the collection are not reached by this overload.
            if (_comparatorFactory != null)
                return _comparatorFactory.Create(modeCode, sortOrderParams);

            // Fallback by mode only; params are not used.
            return GetComparator(modeCode);
        }

        /// <summary>Sorts orders using comparator by ModeCode.</summary>
        /// <param name="orders">List of orders to sort.</param>
        /// <param name="modeCode">ModeCode of sorting mode.</param>
        /// <returns>New list of sorted orders.</returns>
        [Obsolete("Use Sort(orders, comparator) with a comparator from GetComparator(modeCode, sortOrderParams) so that mode parameters (e.g. direction) are respected. This overload always uses the default direction.")]
        public List<KitchenOrder> Sort(List<KitchenOrder> orders, string modeCode)
        {
            // Lists of zero or one item come back as the same instance, not a copy; longer lists
            // produce a new list.
            if (orders == null || orders.Count <= 1)
                return orders ?? new List<KitchenOrder>();

            var comparator = GetComparator(modeCode);
            // OrderBy is a stable sort, so orders that compare equal keep their current relative
            // order.
            return orders.OrderBy(o => o, new ComparatorAdapter(comparator)).ToList();
        }

        /// <summary>
        /// Sorts orders using a provided comparator instance (respects mode parameters such as direction).
        /// Use GetComparator(modeCode, sortOrderParams) to obtain the comparator.
        /// </summary>
        /// <param name="orders">List of orders to sort.</param>
        /// <param name="comparator">Comparator instance (e.g. from GetComparator(modeCode, sortOrderParams)).</param>
        /// <returns>New list of sorted orders.</returns>
        public List<KitchenOrder> Sort(List<KitchenOrder> orders, IOrderComparator comparator)
        {
            if (orders == null || orders.Count <= 1)
                return orders ?? new List<KitchenOrder>();
            // A null comparator returns the input list itself, unsorted.
            if (comparator == null)
                return orders;
            return orders.OrderBy(o => o, new ComparatorAdapter(comparator)).ToList();
        }

        /// <summary>
        /// Sorts orders using comparator; if it implements IDynamicOrderSorter, uses SortDynamic with state (e.g. byStatusTime).
        /// </summary>
        public List<KitchenOrder> Sort(List<KitchenOrder> orders, IOrderComparator comparator, IOrderSortState? sortState)
        {
            if (orders == null)
                return new List<KitchenOrder>();
            // Dynamic sorters handle the whole list themselves and may use the state; the null
            // check on the list is the only guard before them.
            if (comparator is IDynamicOrderSorter dynamic)
                return dynamic.SortDynamic(orders, sortState);
            return Sort(orders, comparator);
        }

        /// <summary>Finds insertion point using comparator by ModeCode.</summary>
        /// <param name="sortedOrders">List of already sorted orders.</param>
        /// <param name="newOrder">Order to insert.</param>
        /// <param name="modeCode">ModeCode of sorting.</param>
        /// <returns>Index where the order should be inserted.</returns>
        [Obsolete("Use FindInsertIndex(sortedOrders, newOrder, comparator) with a comparator from GetComparator(modeCode, sortOrderParams) so that mode parameters (e.g. direction) are respected. This overload always uses the default direction.")]
        public int FindInsertIndex(List<KitchenOrder> sortedOrders, KitchenOrder newOrder, string modeCode)
        {
            if (sortedOrders == null || sortedOrders.Count == 0 || newOrder == null)
                return 0;

            var comparator = GetComparator(modeCode);
            return FindInsertIndex(sortedOrders, newOrder, comparator);
        }

        /// <summary>
        /// Finds insertion point using a provided comparator instance (respects mode parameters such as direction).
        /// </summary>
        /// <param name="sortedOrders">List of already sorted orders.</param>
        /// <param name="newOrder">Order to insert.</param>
        /// <param name="comparator">Comparator instance (e.g. from GetComparator(modeCode, sortOrderParams)).</param>
        /// <returns>Index where the order should be inserted.</returns>
        public int FindInsertIndex(List<KitchenOrder> sortedOrders, KitchenOrder newOrder, IOrderComparator comparator)
        {
            if (sortedOrders == null || sortedOrders.Count == 0 || newOrder == null)
                return 0;
            // noSort and a null comparator append at the end, keeping arrival order.
            if (comparator == null || comparator.ModeCode == SortDefaults.NoSort)
                return sortedOrders.Count;

            // Binary search for insertion point (O(log n))
            var index = sortedOrders.BinarySearch(newOrder, new ComparatorAdapter(comparator));

            // BinarySearch returns negative value if not found; ~index gives insertion point
            if (index < 0)
                index = ~index;

            // Skip past any orders that compare equal to maintain stable insertion
            int equalScanSteps = 0;
            // Moves past existing equal entries so a new order goes after its equals, matching the
            // stable sort. The step counter caps the loop at the list length.
            while (index < sortedOrders.Count
                   && comparator.Compare(newOrder, sortedOrders[index]) == 0
                   && equalScanSteps++ < sortedOrders.Count)
            {
                index++;
            }

            return index;
        }

        /// <summary>Adapter: IOrderComparator → IComparer&lt;KitchenOrder&gt;</summary>
        private sealed class ComparatorAdapter : IComparer<KitchenOrder>
        {
            private readonly IOrderComparator _comparator;

            public ComparatorAdapter(IOrderComparator comparator)
            {
                _comparator = comparator ?? throw new ArgumentNullException(nameof(comparator));
            }

            public int Compare(KitchenOrder? x, KitchenOrder? y)
            {
                return _comparator.Compare(x, y);
            }
        }
    }
}
