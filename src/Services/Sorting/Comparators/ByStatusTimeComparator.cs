/*
 * Sorts kitchen orders by a configurable sequence of cooking stages, and within a stage by when
 * the order entered that stage. Each order's visible items and modifiers are reduced to one stage
 * group. The group's position in the parsed sequence is the primary key, the group's transition
 * time is the second key, and the order number breaks ties. A sort state keyed by order id keeps
 * the time recorded when an order entered its current group, so the order holds its place until
 * the group changes. Pairwise Compare throws, so sorting must go through SortDynamic with a
 * ByStatusTimeSortState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting.Comparators
{
    public sealed class ByStatusTimeComparator : IDynamicOrderSorter, IOrderComparator
    {
        /// <summary>
        /// Maps each status to its position in _statusOrder, and is filled once in the constructor.
        /// A group missing from it, such as SERVED, marks the order as outside the status order.
        /// </summary>
        private readonly Dictionary<WebKitchenStatus, int> _statusIndex;
        private readonly SortDirection _direction;
        private readonly IReadOnlyList<WebKitchenStatus> _statusOrder;

        /// <summary>
        /// The seven statuses offered as schema options, which are the same set ParseStatusOrder
        /// accepts; SERVED is not among them.
        /// </summary>
        internal static readonly List<string> StatusOrderOptions = new List<string>
        {
            nameof(WebKitchenStatus.QUEUED),
            nameof(WebKitchenStatus.READY_FOR_COOKING),
            nameof(WebKitchenStatus.COOKING_1),
            nameof(WebKitchenStatus.COOKING_2),
            nameof(WebKitchenStatus.COOKING_3),
            nameof(WebKitchenStatus.COOKING_4),
            nameof(WebKitchenStatus.COMPLETED)
        };

        /// <summary>
        /// JSON form of DefaultStatusOrder, used as the schema default; both must list the same
        /// sequence.
        /// </summary>
        internal static readonly string DefaultStatusOrderJson =
            $"[\"{nameof(WebKitchenStatus.READY_FOR_COOKING)}\",\"{nameof(WebKitchenStatus.COOKING_1)}\",\"{nameof(WebKitchenStatus.COOKING_2)}\",\"{nameof(WebKitchenStatus.COOKING_3)}\",\"{nameof(WebKitchenStatus.COOKING_4)}\",\"{nameof(WebKitchenStatus.COMPLETED)}\",\"{nameof(WebKitchenStatus.QUEUED)}\"]";

        /// <summary>
        /// Fallback used whenever the parameters are blank or invalid. Here READY_FOR_COOKING gets
        /// index 0 and QUEUED index 6, so queued orders sort after completed ones.
        /// </summary>
        private static readonly IReadOnlyList<WebKitchenStatus> DefaultStatusOrder = new List<WebKitchenStatus>
        {
            WebKitchenStatus.READY_FOR_COOKING,
            WebKitchenStatus.COOKING_1,
            WebKitchenStatus.COOKING_2,
            WebKitchenStatus.COOKING_3,
            WebKitchenStatus.COOKING_4,
            WebKitchenStatus.COMPLETED,
            WebKitchenStatus.QUEUED
        };

        /// <summary>
        /// The same JSON string supplies both the status sequence and the direction. With the
        /// default sequence, COOKING_1 maps to index 1.
        /// </summary>
        public ByStatusTimeComparator(string sortOrderParams)
        {
            _statusOrder = ParseStatusOrder(sortOrderParams);
            _statusIndex = new Dictionary<WebKitchenStatus, int>();
            for (int i = 0; i < _statusOrder.Count; i++)
                _statusIndex[_statusOrder[i]] = i;
            _direction = SortDefaults.ParseDirection(sortOrderParams);
        }

        public string ModeCode => SortDefaults.ByStatusTime;
        public string ModeName => "By dish status time";
        public SortDirection? DefaultDirection => SortDirection.Asc;
        public bool SupportsDynamicReorder => true;

        public IReadOnlyList<SortModeParamSchema> ParamSchema => new[]
        {
            new SortModeParamSchema
            {
                Code = "statusOrder",
                Name = "Status order",
                Type = "sortable-list",
                Options = StatusOrderOptions.Select(s => new SortModeParamOption { Value = s, Name = s }).ToList(),
                DefaultValue = DefaultStatusOrderJson,
                Required = true
            }
        };

        /// <summary>
        /// Throws on every call, because a correct key needs the per-order sort state that only
        /// SortDynamic receives.
        /// </summary>
        int IOrderComparator.Compare(KitchenOrder x, KitchenOrder y)
        {
            throw new NotSupportedException("Dynamic sorter must be invoked through SortDynamic()");
        }

        public List<KitchenOrder> SortDynamic(List<KitchenOrder> orders, IOrderSortState sortState)
        {
            // Casting fails with InvalidCastException if a different state type is passed.
            var state = (ByStatusTimeSortState)sortState;
            // The state receives the current id set before the empty check, so it is updated even
            // for a null or empty list.
            state.RetainOrders(new HashSet<Guid>((orders ?? new List<KitchenOrder>()).Select(order => order.Id)));

            if (orders == null || orders.Count == 0)
                return new List<KitchenOrder>();

            // Keys are computed once per order instead of once per comparison. List.Sort is not
            // stable, so fully equal snapshots may come back in any order.
            var snapshots = new List<ByStatusTimeSortSnapshot>(orders.Count);
            foreach (var order in orders)
            {
                var snapshot = CreateSnapshot(order, state);
                snapshots.Add(snapshot);
            }

            snapshots.Sort(CompareSnapshots);
            return snapshots.Select(s => s.Order).ToList();
        }

        /// <summary>
        /// Has three outcomes. With no entries, the order gets no key and is dropped from the
        /// state. With no group, or a group not in the index, it is marked outside the order and
        /// also dropped. Otherwise it gets the group's index and a transition time.
        /// </summary>
        private ByStatusTimeSortSnapshot CreateSnapshot(KitchenOrder order, ByStatusTimeSortState state)
        {
            var cookingEntries = CollectCookingEntries(order);
            if (cookingEntries.Count == 0)
            {
                state.Remove(order.Id);
                return new ByStatusTimeSortSnapshot
                {
                    Order = order,
                    HasSortKey = false
                };
            }

            var statusGroup = DetermineStatusGroup(cookingEntries);
            if (!statusGroup.HasValue || !_statusIndex.TryGetValue(statusGroup.Value, out var index))
            {
                state.Remove(order.Id);
                return new ByStatusTimeSortSnapshot
                {
                    Order = order,
                    StatusIndex = int.MaxValue,
                    TransitionTime = null,
                    IsOutsideStatusOrder = true,
                    HasSortKey = true
                };
            }

            // While the group is unchanged, the stored time is reused rather than recomputed, so
            // later changes to entry times do not move the order.
            if (state.TryGetValue(order.Id, out var previousState) && previousState.StatusGroup == statusGroup.Value)
            {
                return new ByStatusTimeSortSnapshot
                {
                    Order = order,
                    StatusIndex = index,
                    TransitionTime = previousState.TransitionTime,
                    HasSortKey = true
                };
            }

            var transitionTime = GetGroupTransitionTime(cookingEntries, statusGroup.Value);
            state.AddOrUpdate(order.Id, statusGroup.Value, transitionTime);
            return new ByStatusTimeSortSnapshot
            {
                Order = order,
                StatusIndex = index,
                TransitionTime = transitionTime,
                HasSortKey = true
            };
        }

        /// <summary>
        /// Null and deleted items are skipped. A separate item whose UnfilteredSeparateModifiers is
        /// set is not added itself, but the non-deleted modifiers of every visible item are added.
        /// </summary>
        private static List<IKitchenCookingEntry> CollectCookingEntries(KitchenOrder order)
        {
            var entries = new List<IKitchenCookingEntry>();
            if (order?.Items == null)
                return entries;

            var visibleItems = new List<KitchenOrderItem>();
            foreach (var item in order.Items)
            {
                if (item == null || item.Deleted)
                    continue;
                visibleItems.Add(item);
            }

            foreach (var item in visibleItems)
            {
                if (!item.IsSeparate || item.UnfilteredSeparateModifiers == null)
                    entries.Add(item);

                if (item.Modifiers != null)
                {
                    foreach (var modifier in item.Modifiers)
                    {
                        if (modifier == null || modifier.Deleted)
                            continue;
                        entries.Add(modifier);
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Picks the timestamp that marks entry into the given stage. SERVED and any other value
        /// yield null.
        /// </summary>
        internal static DateTime? GetTransitionTimeForItem(IKitchenCookingEntry item, WebKitchenStatus cookingStatus)
        {
            switch (cookingStatus)
            {
                case WebKitchenStatus.QUEUED:
                    return item.PrintTime;
                case WebKitchenStatus.READY_FOR_COOKING:
                    return item.EstimatedCookingBeginTime;
                case WebKitchenStatus.COOKING_1:
                    return item.Processing1BeginTime;
                case WebKitchenStatus.COOKING_2:
                    return item.Processing2BeginTime;
                case WebKitchenStatus.COOKING_3:
                    return item.Processing3BeginTime;
                case WebKitchenStatus.COOKING_4:
                    return item.Processing4BeginTime;
                case WebKitchenStatus.COMPLETED:
                    return item.ProcessingCompleteTime;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Entries without a timestamp for the group are ignored, and the result is null if none
        /// remain. COMPLETED takes the latest time and every other group takes the earliest.
        /// Example: COOKING_1 starts at 10:02 and 10:05 give 10:02; completions at 10:20 and 10:25
        /// give 10:25.
        /// </summary>
        internal static DateTime? GetGroupTransitionTime(IReadOnlyList<IKitchenCookingEntry> entries, WebKitchenStatus group)
        {
            if (entries == null || entries.Count == 0)
                return null;

            var times = entries
                .Select(item => GetTransitionTimeForItem(item, group))
                .Where(t => t.HasValue)
                .Select(t => t.Value)
                .ToList();

            if (times.Count == 0)
                return null;

            return group == WebKitchenStatus.COMPLETED ? times.Max() : times.Min();
        }

        /// <summary>
        /// Only Processed and Packed count as finished; every other kitchen status is treated as
        /// still in progress.
        /// </summary>
        internal static bool IsEntryCompleted(IKitchenCookingEntry entry)
        {
            return entry.KitchenStatus == KDSItemKitchenStatus.Processed || entry.KitchenStatus == KDSItemKitchenStatus.Packed;
        }

        /// <summary>
        /// Entries that are Unknown, Cancelled, Deleted or SERVED are ignored. If all remaining entries
        /// are finished, the lowest stage wins; otherwise the highest stage among the unfinished
        /// entries wins. For example, entries at COOKING_1 and COOKING_3 that are both still in
        /// progress place the order in COOKING_3.
        /// </summary>
        internal static WebKitchenStatus? DetermineStatusGroup(IReadOnlyList<IKitchenCookingEntry> entries)
        {
            if (entries == null || entries.Count == 0)
                return null;

            var activeEntries = new List<IKitchenCookingEntry>();
            foreach (var entry in entries)
            {
                if (entry == null || entry.Deleted)
                    continue;
                if (entry.KitchenStatus == KDSItemKitchenStatus.Unknown ||
                    entry.KitchenStatus == KDSItemKitchenStatus.Cancelled)
                    continue;
                if (entry.CookingStatus == WebKitchenStatus.SERVED)
                    continue;

                activeEntries.Add(entry);
            }

            if (activeEntries.Count == 0)
                return null;

            // Min and Max compare the enum's underlying values, so "lowest" and "highest" follow
            // the declaration order of WebKitchenStatus, not the configured sequence.
            var allCompleted = activeEntries.All(IsEntryCompleted);
            if (allCompleted)
                return activeEntries.Min(entry => entry.CookingStatus);

            return activeEntries.Where(entry => !IsEntryCompleted(entry)).Max(entry => entry.CookingStatus);
        }

        /// <summary>
        /// Ordering rules: null snapshots come last, then orders without a key, then orders outside
        /// the status order. Keyed orders sort by status index, always ascending. Direction only
        /// flips the time and number comparisons.
        /// </summary>
        private int CompareSnapshots(ByStatusTimeSortSnapshot x, ByStatusTimeSortSnapshot y)
        {
            if (ReferenceEquals(x, y))
                return 0;

            if (x == null && y == null)
                return 0;

            if (x == null)
                return 1;

            if (y == null)
                return -1;

            if (!x.HasSortKey && !y.HasSortKey)
                return 0;

            if (!x.HasSortKey)
                return 1;

            if (!y.HasSortKey)
                return -1;

            if (x.IsOutsideStatusOrder && y.IsOutsideStatusOrder)
                return 0;

            if (x.IsOutsideStatusOrder)
                return 1;

            if (y.IsOutsideStatusOrder)
                return -1;

            // In-order snapshots always carry an index; the int.MaxValue fallback only guards
            // against null.
            int statusComparison = (x.StatusIndex ?? int.MaxValue).CompareTo(y.StatusIndex ?? int.MaxValue);
            if (statusComparison != 0)
                return statusComparison;

            // Example: two orders in COOKING_1 (index 1), x entered at 10:02 and y at 10:05. Asc
            // puts x first and Desc puts y first.
            if (x.TransitionTime.HasValue && y.TransitionTime.HasValue)
            {
                int comparison = x.TransitionTime.Value.CompareTo(y.TransitionTime.Value);
                if (comparison != 0)
                    return _direction == SortDirection.Asc ? comparison : -comparison;
            }
            else if (x.TransitionTime.HasValue)
            {
                return -1;
            }
            else if (y.TransitionTime.HasValue)
            {
                return 1;
            }

            // A negative Number counts as no number, and such orders sort after numbered ones
            // regardless of direction.
            bool xHasNumber = x.Order.Number >= 0;
            bool yHasNumber = y.Order.Number >= 0;

            if (xHasNumber && yHasNumber)
            {
                int compare = x.Order.Number.CompareTo(y.Order.Number);
                return _direction == SortDirection.Asc ? compare : -compare;
            }

            if (xHasNumber)
                return -1;

            if (yHasNumber)
                return 1;

            return 0;
        }

        /// <summary>
        /// Expects an object such as {"statusOrder":["QUEUED",...]}, with names matched
        /// case-insensitively. A missing array, an unknown name, SERVED, or an incomplete or
        /// duplicated list all fall back to the default.
        /// </summary>
        private static IReadOnlyList<WebKitchenStatus> ParseStatusOrder(string sortOrderParams)
        {
            if (string.IsNullOrWhiteSpace(sortOrderParams))
                return DefaultStatusOrder;

            try
            {
                // Fails when the text is not a JSON object; the catch below handles that case.
                var jToken = Newtonsoft.Json.Linq.JObject.Parse(sortOrderParams)["statusOrder"];
                var jArray = jToken as Newtonsoft.Json.Linq.JArray;
                if (jArray == null)
                {
                    PluginContext.Log.Warn("[ByStatusTimeComparator] Missing or invalid 'statusOrder' in sortOrderParams, using default.");
                    return DefaultStatusOrder;
                }

                var statuses = new List<WebKitchenStatus>();
                foreach (var jItem in jArray)
                {
                    string statusText = jItem.ToString();
                    if (!Enum.TryParse<WebKitchenStatus>(statusText, true, out var status) || status == WebKitchenStatus.SERVED)
                    {
                        PluginContext.Log.Error($"[ByStatusTimeComparator] Invalid status '{statusText}' in statusOrder, using default.");
                        return DefaultStatusOrder;
                    }

                    statuses.Add(status);
                }

                var expectedStatuses = new HashSet<WebKitchenStatus>
                {
                    WebKitchenStatus.QUEUED,
                    WebKitchenStatus.READY_FOR_COOKING,
                    WebKitchenStatus.COOKING_1,
                    WebKitchenStatus.COOKING_2,
                    WebKitchenStatus.COOKING_3,
                    WebKitchenStatus.COOKING_4,
                    WebKitchenStatus.COMPLETED
                };
                // SetEquals ignores duplicates, so the count check is what rejects a list of all
                // seven statuses plus QUEUED repeated as an eighth entry.
                if (statuses.Count != expectedStatuses.Count || !expectedStatuses.SetEquals(statuses))
                {
                    PluginContext.Log.Error("[ByStatusTimeComparator] statusOrder must contain exactly all 7 cooking statuses. Using default.");
                    return DefaultStatusOrder;
                }

                return statuses;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[ByStatusTimeComparator] Failed to parse sortOrderParams: {ex.Message}. Using default.");
                return DefaultStatusOrder;
            }
        }
    }

    /// <summary>
    /// Sort key for one order, built in CreateSnapshot and read only by CompareSnapshots during one
    /// SortDynamic call.
    /// </summary>
    internal sealed class ByStatusTimeSortSnapshot
    {
        public KitchenOrder Order { get; set; }
        /// <summary>
        /// Null when HasSortKey is false, and int.MaxValue when the order is outside the status
        /// order.
        /// </summary>
        public int? StatusIndex { get; set; }
        public DateTime? TransitionTime { get; set; }
        /// <summary>
        /// When set, StatusIndex and TransitionTime are not compared; all such orders tie with each
        /// other.
        /// </summary>
        public bool IsOutsideStatusOrder { get; set; }
        public bool HasSortKey { get; set; }
    }
}
