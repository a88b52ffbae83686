/*
 * Filters a sequence of kitchen orders for one display screen with a ScreenFilterSettings,
 * dropping orders that fail the empty, order-type, queue, source or kitchen-status checks and
 * logging each exclusion with the screen code. The status check also edits the orders it keeps:
 * Items is replaced with only the matching items and separate modifiers are trimmed, so callers
 * get the same order instances back in changed form. Items and modifiers are first reduced to a
 * WebKitchenStatus by the private Map methods, then matched against production-place/status pairs
 * or, when there are no pairs, against the flat status set.
 */
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Применяет ScreenFilterSettings к списку заказов (внутренние поля типов плагина).
    /// </summary>
    public sealed class OrderFilterService : IOrderFilterService
    {
        /// <summary>
        /// Checks run in a fixed order and each later one runs only while include is still true, so
        /// an excluded order is logged once, under the first rule it fails.
        /// </summary>
        public IEnumerable<KitchenOrder> Apply(
            IEnumerable<KitchenOrder> orders,
            ScreenFilterSettings filter,
            Func<KitchenOrder, string> getQueueCode,
            Func<KitchenOrder, string> getOrderTypeName,
            Func<KitchenOrder, string> getOrderSource,
            bool displayEmptyOrdersFallback,
            KdsScreenDto screen = null)
        {
            if (orders == null)
            {
                PluginContext.Log.Warn("Apply: orders=null");
                return Enumerable.Empty<KitchenOrder>();
            }

            // Without a filter the input sequence itself is returned, unfiltered and unmodified.
            if (filter == null)
            {
                PluginContext.Log.Warn("Apply: filter=null");
                return orders;
            }

            var result = new List<KitchenOrder>();
            var screenCode = screen?.Code ?? "unknown";
            foreach (var order in orders)
            {
                bool include = true;

                // Only a null Items counts as empty here; an empty array passes and can still be
                // dropped by the status check below. Either ShowEmptyOrders or the caller's
                // fallback flag keeps such orders.
                if (!filter.ShowEmptyOrders && !displayEmptyOrdersFallback && order.Items == null)
                {
                    PluginContext.Log.Info($"Order {order.Number} excluded: empty items, screen={screenCode}");
                    include = false;
                }

                // An empty AllowedOrderTypeNames means no type restriction; with a restriction, an
                // order whose type name is null or empty is always excluded.
                if (include && filter.AllowedOrderTypeNames.Count > 0)
                {
                    // The caller's selector wins; without it the order's own OrderServiceType is
                    // compared.
                    var orderTypeName = getOrderTypeName != null ? getOrderTypeName(order) : order.OrderServiceType;
                    if (string.IsNullOrEmpty(orderTypeName) || !filter.AllowedOrderTypeNames.Contains(orderTypeName))
                    {
                        PluginContext.Log.Info($"Order {order.Number} excluded: orderTypeName={orderTypeName}, screen={screenCode}");
                        include = false;
                    }
                }

                // This test does not depend on the order. Example: a screen with one queue GUID
                // missing from the queue lookup has HasQueueGuidFilter true and AllowedQueueCodes
                // empty, so every order reaching this point is excluded and the screen shows
                // nothing.
                if (include && filter.HasQueueGuidFilter && filter.AllowedQueueCodes.Count == 0)
                {
                    PluginContext.Log.Info($"Order {order.Number} excluded: screen has queuesGuids configured but no valid queue codes resolved, screen={screenCode}");
                    include = false;
                }

                if (include && filter.AllowedOrderSources.Count > 0)
                {
                    // With no source selector the source is null, so a configured source list then
                    // excludes every order.
                    var source = getOrderSource != null ? getOrderSource(order) : null;
                    if (string.IsNullOrEmpty(source) || !filter.AllowedOrderSources.Contains(source))
                    {
                        PluginContext.Log.Info($"Order {order.Number} excluded: source={source}, screen={screenCode}");
                        include = false;
                    }
                }

                if (include && filter.AllowedKitchenStatuses.Count > 0)
                {
                    // Pairs from the filter take precedence; if it has none, they are rebuilt from
                    // the screen's MainItemPredicates so production places are still respected.
                    var kitchenStatusPairs = filter.AllowedKitchenStatusPairs;
                    if ((kitchenStatusPairs == null || kitchenStatusPairs.Count == 0) &&
                        screen?.MainItemPredicates != null &&
                        screen.MainItemPredicates.Count > 0)
                    {
                        kitchenStatusPairs = ScreenFilterSettingsMapper.BuildKitchenStatusPairs(screen.MainItemPredicates);
                    }

                    // Items are filtered before modifiers because ItemMatchesAllowedStatuses may
                    // copy the item's full separate-modifier list into
                    // UnfilteredSeparateModifiers, which has to happen before the loop below trims
                    // Modifiers. A null Items becomes an empty array, so Items is non-null from
                    // here on.
                    order.Items = (order.Items ?? Array.Empty<KitchenOrderItem>())
                        .Where(item => ItemMatchesAllowedStatuses(item, filter.AllowedKitchenStatuses, kitchenStatusPairs))
                        .ToArray();

                    foreach (var item in order.Items.Where(x => x?.Modifiers != null))
                    {
                        // Non-separate modifiers are always kept with their item; separate ones
                        // stay only if their own status matches, and null entries are removed.
                        item.Modifiers = item.Modifiers
                            .Where(modifier => modifier != null &&
                                               (!modifier.IsSeparate || ModifierMatchesAllowedStatuses(modifier, filter.AllowedKitchenStatuses, kitchenStatusPairs)))
                            .ToList();
                    }

                    // Catches orders whose items were all filtered out as well as orders that had
                    // none to begin with.
                    if (order.Items.Length == 0 && !filter.ShowEmptyOrders)
                    {
                        PluginContext.Log.Info($"Order {order.Number} excluded: kitchenStatus=no matching items, screen={screenCode}");
                        include = false;
                    }
                }

                if (include)
                    result.Add(order);
            }

            return result;
        }

        /// <summary>
        /// When pairs are present they alone decide the match and the flat status set is not
        /// consulted. An item whose own status fails can still be kept through a matching separate
        /// modifier.
        /// </summary>
        private static bool ItemMatchesAllowedStatuses(
            KitchenOrderItem item,
            HashSet<int> allowedKitchenStatuses,
            HashSet<(Guid ProductionPlace, int Status)> kitchenStatusPairs = null)
        {
            if (item == null)
                return false;

            var itemStatus = (int)MapKitchenOrderItemToWebForFiltering(item);

            if (kitchenStatusPairs != null && kitchenStatusPairs.Count > 0)
            {
                var itemKitchenId = item.KitchenId;
                // A pair matches on equal status and a compatible place, where Guid.Empty in the
                // pair or a missing KitchenId on the item acts as a wildcard. Example: pair (P1,
                // s) accepts an item with status s and KitchenId P1 or no KitchenId, but not one
                // at P2.
                if (kitchenStatusPairs.Any(pair =>
                    pair.Status == itemStatus &&
                    (pair.ProductionPlace == Guid.Empty || !itemKitchenId.HasValue || itemKitchenId.Value == pair.ProductionPlace)))
                {
                    return true;
                }

                return TrySaveWithSeparateModifiers(item, allowedKitchenStatuses, kitchenStatusPairs);
            }

            if (allowedKitchenStatuses.Contains(itemStatus))
                return true;

            return TrySaveWithSeparateModifiers(item, allowedKitchenStatuses);
        }

        /// <summary>
        /// Returns true only if some separate modifier matches; the item is then kept, marked
        /// separate and read-only. UnfilteredSeparateModifiers is set only when still null, so
        /// filtering the same order again keeps the first, untrimmed list.
        /// </summary>
        private static bool TrySaveWithSeparateModifiers(
            KitchenOrderItem item,
            HashSet<int> allowedKitchenStatuses,
            HashSet<(Guid ProductionPlace, int Status)> kitchenStatusPairs = null)
        {
            if (item?.Modifiers == null)
                return false;

            if (!item.Modifiers.Any(modifier => modifier != null && modifier.IsSeparate &&
                                                ModifierMatchesAllowedStatuses(modifier, allowedKitchenStatuses, kitchenStatusPairs)))
            {
                return false;
            }

            item.IsSeparate = true;
            item.IsReadOnly = true;
            if (item.UnfilteredSeparateModifiers == null)
            {
                item.UnfilteredSeparateModifiers = item.Modifiers.Where(m => m != null && m.IsSeparate).ToList();
            }
            return true;
        }

        private static bool ModifierMatchesAllowedStatuses(
            KitchenOrderModifier modifier,
            HashSet<int> allowedKitchenStatuses,
            HashSet<(Guid ProductionPlace, int Status)> kitchenStatusPairs = null)
        {
            if (modifier == null)
                return false;

            var modifierStatus = (int)MapKitchenOrderModifierToWebForFiltering(modifier);
            if (kitchenStatusPairs != null && kitchenStatusPairs.Count > 0)
            {
                var modifierKitchenId = modifier.KitchenId;
                return kitchenStatusPairs.Any(pair =>
                    pair.Status == modifierStatus &&
                    (pair.ProductionPlace == Guid.Empty || !modifierKitchenId.HasValue || modifierKitchenId.Value == pair.ProductionPlace));
            }

            return allowedKitchenStatuses.Contains(modifierStatus);
        }

        /// <summary>
        /// A cancelled item is classified from its linked cooking item or, without one, from its
        /// timestamps, checked in the order served, completed, ready for cooking, queued.
        /// </summary>
        private static WebKitchenStatus MapKitchenOrderItemToWebForFiltering(KitchenOrderItem item)
        {
            if (item == null)
                return WebKitchenStatus.QUEUED;

            if (item.KitchenStatus == KDSItemKitchenStatus.Cancelled)
            {
                if (item.SourceCookingItem != null)
                    return StatusExtentions.MapToWebKitchenStatus(item.SourceCookingItem.ProcessingStatus, item.SourceCookingItem.EstimatedCookingBeginTime.HasValue);

                if (item.ServeTime.HasValue)
                    return WebKitchenStatus.SERVED;
                if (item.ProcessingCompleteTime.HasValue)
                    return WebKitchenStatus.COMPLETED;
                return item.EstimatedCookingBeginTime.HasValue ? WebKitchenStatus.READY_FOR_COOKING : WebKitchenStatus.QUEUED;
            }

            // For any other status a linked cooking item still overrides the item's own
            // KitchenStatus.
            if (item.SourceCookingItem != null)
                return StatusExtentions.MapToWebKitchenStatus(item.SourceCookingItem.ProcessingStatus, item.SourceCookingItem.EstimatedCookingBeginTime.HasValue);

            return MapKdsItemToWeb(item.KitchenStatus);
        }

        private static WebKitchenStatus MapKitchenOrderModifierToWebForFiltering(KitchenOrderModifier modifier)
        {
            if (modifier == null)
                return WebKitchenStatus.QUEUED;

            if (modifier.KitchenStatus == KDSItemKitchenStatus.Cancelled)
            {
                if (modifier.SourceModifierItem != null)
                    return StatusExtentions.MapToWebKitchenStatus(modifier.SourceModifierItem.ProcessingStatus, false);

                if (modifier.ServeTime.HasValue)
                    return WebKitchenStatus.SERVED;
                if (modifier.ProcessingCompleteTime.HasValue)
                    return WebKitchenStatus.COMPLETED;
                // Unlike an item, a cancelled modifier with no source and no timestamps maps
                // straight to QUEUED, never to READY_FOR_COOKING.
                return WebKitchenStatus.QUEUED;
            }

            if (modifier.SourceModifierItem != null)
                return StatusExtentions.MapToWebKitchenStatus(modifier.SourceModifierItem.ProcessingStatus, modifier.SourceModifierItem.EstimatedCookingBeginTime.HasValue);

            return MapKdsItemToWeb(modifier.KitchenStatus);
        }

        /// <summary>
        /// Processed and Packed both map to COMPLETED, and any unlisted value falls back to QUEUED.
        /// </summary>
        private static WebKitchenStatus MapKdsItemToWeb(KDSItemKitchenStatus status)
        {
            switch (status)
            {
                case KDSItemKitchenStatus.Waiting:
                    return WebKitchenStatus.QUEUED;
                case KDSItemKitchenStatus.ReadyToCook:
                    return WebKitchenStatus.READY_FOR_COOKING;
                case KDSItemKitchenStatus.Processing1:
                    return WebKitchenStatus.COOKING_1;
                case KDSItemKitchenStatus.Processing2:
                    return WebKitchenStatus.COOKING_2;
                case KDSItemKitchenStatus.Processing3:
                    return WebKitchenStatus.COOKING_3;
                case KDSItemKitchenStatus.Processing4:
                    return WebKitchenStatus.COOKING_4;
                case KDSItemKitchenStatus.Processed:
                    return WebKitchenStatus.COMPLETED;
                case KDSItemKitchenStatus.Packed:
                    return WebKitchenStatus.COMPLETED;
                case KDSItemKitchenStatus.Served:
                    return WebKitchenStatus.SERVED;
                default:
                    return WebKitchenStatus.QUEUED;
            }
        }
    }
}
