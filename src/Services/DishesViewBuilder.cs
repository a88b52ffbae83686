/*
 * Flattens kitchen orders into a sorted list of dish references for a screen in dishes view. Each
 * item and each separate modifier whose kitchen id matches a production place in the screen's main
 * item predicates becomes an entry. An entry keeps its order, owner item and optional modifier, so
 * the comparer can rank it by priority, course, queue state, due time and order identity. Among
 * otherwise equal entries, an item comes before its modifiers. Only the lightweight references are
 * returned, and logging failures are swallowed so they cannot break the build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Builds the flat dishes view.
    /// </summary>
    public class DishesViewBuilder : IDishesViewBuilder
    {
        public List<KitchenDishReference> Build(KdsScreenDto screen, IEnumerable<KitchenOrder> orders)
        {
            // A missing screen or order sequence, or a screen not in dishes view, gives an empty
            // list rather than null.
            if (screen == null || !screen.IsDishesView || orders == null)
            {
                return new List<KitchenDishReference>();
            }

            // Used for the order count in log messages; an incoming list is reused as is.
            IList<KitchenOrder> ordersList = orders as IList<KitchenOrder> ?? orders.ToList();
            List<MainItemPredicate> predicates = screen.MainItemPredicates ?? new List<MainItemPredicate>();
            SafeLog(() => PluginContext.Log.Info($"[DishesView] Build started: screen={screen.Code}, isDishesView={screen.IsDishesView}, orders={ordersList.Count}, predicates={predicates.Count}"));
            // Null predicates are skipped, and duplicate production places collapse in the set.
            var screenCookingPlaces = new HashSet<Guid>(
                predicates.Where(p => p != null).Select(p => p.ProductionPlace));

            // With no production place nothing could match, so the method returns early.
            if (screenCookingPlaces.Count == 0)
            {
                SafeLog(() => PluginContext.Log.Warn($"[DishesView] Build: no ProductionPlace in MainItemPredicates for screen {screen.Code}. Returning empty list"));
                return new List<KitchenDishReference>();
            }

            var entries = new List<DishEntry>();
            foreach (KitchenOrder order in orders)
            {
                if (order?.Items == null)
                {
                    continue;
                }

                foreach (KitchenOrderItem item in order.Items)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    // An item and its modifiers are checked independently: a separate modifier on
                    // one of this screen's places is listed even when its owner item belongs to
                    // another place.
                    if (ShouldIncludeItem(item, screenCookingPlaces))
                    {
                        entries.Add(DishEntry.ForItem(order, item));
                    }

                    foreach (KitchenOrderModifier modifier in item.Modifiers ?? new List<KitchenOrderModifier>())
                    {
                        if (ShouldIncludeModifier(modifier, screenCookingPlaces))
                        {
                            entries.Add(DishEntry.ForModifier(order, item, modifier));
                        }
                    }
                }
            }

            // Sorted before projection because the comparer needs the full entries, not just the
            // references.
            entries.Sort(CompareEntries);
            int itemsCount = entries.Count(e => !e.IsModifier);
            int modifiersCount = entries.Count(e => e.IsModifier);
            if (entries.Count == 0)
            {
                SafeLog(() => PluginContext.Log.Warn($"[DishesView] Build returned empty: screen={screen.Code}, orders={ordersList.Count}, predicates={predicates.Count}. All items filtered out"));
            }
            else
            {
                SafeLog(() => PluginContext.Log.Info($"[DishesView] Build completed: screen={screen.Code}, dishes={entries.Count} (items={itemsCount}, modifiers={modifiersCount})"));
            }

            return entries.Select(entry => entry.Reference).ToList();
        }

        /// <summary>
        /// Runs a log call and swallows any exception, so a failing logger cannot break building
        /// the view.
        /// </summary>
        private static void SafeLog(Action logAction)
        {
            try
            {
                logAction();
            }
            catch
            {
            }
        }

        private static bool ShouldIncludeItem(
            KitchenOrderItem item,
            HashSet<Guid> screenCookingPlaces)
        {
            // Items without a kitchen id are never shown.
            if (item.KitchenId.HasValue)
            {
                return screenCookingPlaces.Contains(item.KitchenId.Value);
            }

            return false;
        }

        private static bool ShouldIncludeModifier(
            KitchenOrderModifier modifier,
            HashSet<Guid> screenCookingPlaces)
        {
            if (modifier == null || !modifier.IsSeparate)
            {
                return false; // Unseparated modifiers are not shown.
            }

            if (modifier.KitchenId.HasValue)
            {
                return screenCookingPlaces.Contains(modifier.KitchenId.Value);
            }

            return false;
        }

        /// <summary>
        /// Compares order-level priority first, then owner course, queue state and due time per
        /// entry, and only then order identity. Entries of one order can therefore be interleaved
        /// with entries of other orders.
        /// </summary>
        private static int CompareEntries(DishEntry x, DishEntry y)
        {
            // 1 - manual priority (True before False).
            int result = y.Order.SortIsTopCookingPriority.CompareTo(x.Order.SortIsTopCookingPriority);
            if (result != 0)
            {
                return result;
            }

            // 2 - manual priority value (higher first).
            result = y.Order.SortCookingPriority.CompareTo(x.Order.SortCookingPriority);
            if (result != 0)
            {
                return result;
            }

            // 3 - Items of course 0 first.
            result = (y.OwnerItem.Course == KitchenOrderItem.VipCourse ? 1 : 0).CompareTo(x.OwnerItem.Course == KitchenOrderItem.VipCourse ? 1 : 0);
            if (result != 0)
            {
                return result;
            }

            // 4 - Not queued first.
            result = IsQueued(x).CompareTo(IsQueued(y));
            if (result != 0)
            {
                return result;
            }

            // 5 - Due time from earliest to latest.
            result = GetSortDueTime(x).CompareTo(GetSortDueTime(y));
            if (result != 0)
            {
                return result;
            }

            // 6 - Owner item rank, then order number, open time and id.
            result = GetOrderRank(x).CompareTo(GetOrderRank(y));
            if (result != 0)
            {
                return result;
            }

            // Number, open time and id break the remaining ties between different orders; a
            // missing open time sorts last via DateTime.MaxValue.
            result = x.Order.Number.CompareTo(y.Order.Number);
            if (result != 0)
            {
                return result;
            }

            result = GetOrderOpenTime(x.Order).CompareTo(GetOrderOpenTime(y.Order));
            if (result != 0)
            {
                return result;
            }

            // Id is the last order-level key, so two entries reach CompareItemsOfSameOrder only
            // when their orders share an Id.
            result = x.Order.Id.CompareTo(y.Order.Id);
            if (result != 0)
            {
                return result;
            }

            // 7-8. Item rank, name and Id for items and their modifiers from one order.
            return CompareItemsOfSameOrder(x, y);
        }

        /// <summary>
        /// Among entries tied on all earlier keys, a plain item sorts before a modifier of an equal
        /// owner. Two modifiers of one owner then compare by modifier rank, kitchen name and id.
        /// </summary>
        private static int CompareItemsOfSameOrder(DishEntry x, DishEntry y)
        {
            int itemResult = CompareCookingItemsOfSameOrder(x.OwnerItem, y.OwnerItem);
            if (!x.IsModifier)
            {
                // E.g. an item against a modifier of that same item: itemResult is 0, so the item
                // gets -1 and comes first.
                return y.IsModifier ? itemResult == 0 ? -1 : itemResult : itemResult;
            }

            if (!y.IsModifier)
            {
                return itemResult == 0 ? 1 : itemResult;
            }

            if (itemResult != 0)
            {
                return itemResult;
            }

            int modifierResult = x.Modifier.SortOrderRank.CompareTo(y.Modifier.SortOrderRank);
            if (modifierResult != 0)
            {
                return modifierResult;
            }

            modifierResult = string.Compare(x.Modifier.KitchenName, y.Modifier.KitchenName, StringComparison.Ordinal);
            if (modifierResult != 0)
            {
                return modifierResult;
            }

            return x.Modifier.Id.CompareTo(y.Modifier.Id);
        }

        private static int CompareCookingItemsOfSameOrder(KitchenOrderItem x, KitchenOrderItem y)
        {
            int result = x.SortOrderRank.CompareTo(y.SortOrderRank);
            if (result != 0)
            {
                return result;
            }

            result = string.Compare(x.KitchenName, y.KitchenName, StringComparison.Ordinal);
            // Ordinal name comparison keeps the order independent of culture, and the id makes the
            // result total.
            return result != 0 ? result : x.Id.CompareTo(y.Id);
        }

        private static bool IsQueued(DishEntry entry)
        {
            // Only the Waiting status counts as queued.
            return entry.IsModifier
                ? entry.Modifier.KitchenStatus == KDSItemKitchenStatus.Waiting
                : entry.Item.KitchenStatus == KDSItemKitchenStatus.Waiting;
        }

        /// <summary>
        /// Uses the first available of: estimated start plus cooking time, estimated start alone,
        /// processing complete time, then serve time. E.g. a start of 12:00 with 00:15 of cooking
        /// gives 12:15. With none set, the entry sorts last via DateTime.MaxValue.
        /// </summary>
        private static DateTime GetSortDueTime(DishEntry entry)
        {
            DateTime? estimated = entry.IsModifier
                ? entry.Modifier.EstimatedCookingBeginTime
                : entry.Item.EstimatedCookingBeginTime;
            TimeSpan? cookingTime = entry.IsModifier ? entry.Modifier.CookingTime : entry.Item.CookingTime;
            DateTime? transferTime = entry.IsModifier ? entry.Modifier.ProcessingCompleteTime : entry.Item.ProcessingCompleteTime;
            DateTime? serveTime = entry.IsModifier ? entry.Modifier.ServeTime : entry.Item.ServeTime;

            if (estimated.HasValue && cookingTime.HasValue)
            {
                return estimated.Value + cookingTime.Value;
            }

            if (estimated.HasValue)
            {
                return estimated.Value;
            }

            if (transferTime.HasValue)
            {
                return transferTime.Value;
            }

            return serveTime ?? DateTime.MaxValue;
        }

        private static int GetOrderRank(DishEntry entry)
        {
            return entry.OwnerItem.SortOrderRank;
        }

        private static DateTime GetOrderOpenTime(KitchenOrder order)
        {
            return order.SortOrderOpenTime ?? DateTime.MaxValue;
        }

        /// <summary>
        /// For an item entry, OwnerItem and Item are the same object and Modifier is null. For a
        /// modifier entry, Item is null and OwnerItem is the item carrying the modifier, so
        /// comparers pick Item or Modifier by IsModifier and read OwnerItem for both.
        /// </summary>
        private sealed class DishEntry
        {
            private DishEntry(
                KitchenOrder order,
                KitchenOrderItem ownerItem,
                KitchenOrderItem item,
                KitchenOrderModifier modifier,
                KitchenDishReference reference)
            {
                Order = order;
                OwnerItem = ownerItem;
                Item = item;
                Modifier = modifier;
                Reference = reference;
            }

            public KitchenOrder Order { get; private set; }
            public KitchenOrderItem OwnerItem { get; private set; }
            public KitchenOrderItem Item { get; private set; }
            public KitchenOrderModifier Modifier { get; private set; }
            public KitchenDishReference Reference { get; private set; }
            public bool IsModifier => Modifier != null;

            public static DishEntry ForItem(KitchenOrder order, KitchenOrderItem item)
            {
                return new DishEntry(order, item, item, null, new KitchenDishReference
                {
                    OrderId = order.Id,
                    ItemId = item.Id,
                    IsModifier = false,
                });
            }

            public static DishEntry ForModifier(KitchenOrder order, KitchenOrderItem ownerItem, KitchenOrderModifier modifier)
            {
                // The reference carries the modifier id as ItemId and the owner item id as
                // ParentItemId.
                return new DishEntry(order, ownerItem, null, modifier, new KitchenDishReference
                {
                    OrderId = order.Id,
                    ItemId = modifier.Id,
                    ParentItemId = ownerItem.Id,
                    IsModifier = true,
                });
            }
        }
    }
}
