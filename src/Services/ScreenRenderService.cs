/*
 * Narrows a kitchen order to what one screen should show, returning null when the screen should
 * not show it at all. ProjectOrderForScreen first checks the screen's order-status predicates
 * through the status mapper, then keeps items and separate modifiers whose KitchenId is among the
 * production places of the screen's main-item predicates. Both public methods change the passed
 * order in place and end by recalculating WithWriteOff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Projects a pre-normalized source order onto a specific screen.
    /// </summary>
    public class ScreenRenderService : IScreenRenderService
    {
        private readonly IStatusMappingService _statusMapper;

        public ScreenRenderService(IStatusMappingService statusMapper)
        {
            _statusMapper = statusMapper ?? throw new ArgumentNullException(nameof(statusMapper));
        }

        public KitchenOrder ProjectOrderForScreen(KitchenOrder sourceOrder, KdsScreenDto screen)
        {
            // A missing screen or order returns the input as is, with no filtering, rather than
            // null.
            if (sourceOrder == null || screen == null)
                return sourceOrder;

            if (screen.HasOrderStatusPredicates)
            {
                var isOrderCancelled = IsOrderLikelyCancelled(sourceOrder);
                // With a virtual status, at least one predicate must match it; null predicates
                // count as no match, which hides the order.
                if (sourceOrder.VirtualOrderStatus.HasValue)
                {
                    var statusMatch = screen.OrderStatusPredicates?.Any(p =>
                        _statusMapper.MatchesOrderProcessingStatus(p.ShowStatus, sourceOrder.VirtualOrderStatus.Value)) == true;
                    if (!statusMatch) return null;
                }
                else if (!isOrderCancelled)
                {
                    return null;
                }
            }

            // With no main-item predicates there are no production places, so nothing can be
            // shown.
            if (screen.MainItemPredicates == null || !screen.MainItemPredicates.Any())
                return null;

            var screenCookingPlaces = screen.MainItemPredicates
                .Where(p => p != null)
                .Select(p => p.ProductionPlace)
                .Distinct()
                .ToList();

            if (!screenCookingPlaces.Any())
                return null;

            var filteredItems = new List<KitchenOrderItem>();

            foreach (var item in sourceOrder.Items ?? new KitchenOrderItem[] { })
            {
                if (item == null) continue;

                // Items with no KitchenId never belong to any screen.
                var belongsToThisKitchen = item.KitchenId.HasValue && screenCookingPlaces.Contains(item.KitchenId.Value);

                var separateModifiers = (item.Modifiers ?? new List<KitchenOrderModifier>()).Where(m => m?.IsSeparate == true).ToList();

                if (!separateModifiers.Any())
                {
                    if (belongsToThisKitchen)
                        filteredItems.Add(item);
                    continue;
                }

                // Copy of every separate modifier, taken before narrowing to this screen's
                // kitchens.
                var unfilteredSeparateModifiers = separateModifiers.ToList();
                var separateModifiersVisibleOnThisScreen = separateModifiers
                    .Where(m => m.KitchenId.HasValue && screenCookingPlaces.Contains(m.KitchenId.Value))
                    .ToList();

                if (!belongsToThisKitchen && !separateModifiersVisibleOnThisScreen.Any())
                    continue;

                // An item from this kitchen keeps its whole Modifiers list, not just the visible
                // separate ones.
                if (belongsToThisKitchen)
                {
                    item.IsSeparate = false;
                    item.UnfilteredSeparateModifiers = unfilteredSeparateModifiers;
                    filteredItems.Add(item);
                    continue;
                }

                // Otherwise the item is a read-only carrier for its separate modifiers: an item
                // from kitchen A with a separate modifier for kitchen B shows on B's screen with
                // only that modifier. The modifier objects are the source's own and are changed
                // too.
                item.IsSeparate = true;
                item.IsReadOnly = true;
                item.UnfilteredSeparateModifiers = unfilteredSeparateModifiers;
                item.Modifiers = separateModifiersVisibleOnThisScreen.Select(modifier =>
                {
                    modifier.IsSeparate = true;
                    if (!modifier.IsReadOnly && modifier.SourceModifierItem == null)
                        modifier.IsReadOnly = false;
                    return modifier;
                }).ToList();

                if (item.Modifiers.Any())
                    filteredItems.Add(item);
            }

            // The source order is changed in place and returned.
            sourceOrder.Items = filteredItems.ToArray();
            RecalculateOrderWithWriteOff(sourceOrder);
            return sourceOrder;
        }

        public void ApplySkipItemsFilter(KitchenOrder order, List<BumpItemRecord> screenSkipItems)
        {
            if (order?.Items == null || screenSkipItems == null) return;

            // An item or modifier is dropped when any skip record's ItemId equals its Id.
            order.Items = order.Items
                .Where(item => screenSkipItems.All(si => si.ItemId != item.Id))
                .ToArray();

            foreach (var item in order.Items)
            {
                if (item.Modifiers != null)
                {
                    item.Modifiers = item.Modifiers
                        .Where(m => screenSkipItems.All(si => si.ItemId != m.Id))
                        .ToList();
                }
            }

            RecalculateOrderWithWriteOff(order);
        }

        private static void RecalculateOrderWithWriteOff(KitchenOrder order)
        {
            if (order?.Items == null || order.Items.Length == 0) return;

            var deletedItems = order.Items.Where(i => i.Deleted).ToList();
            // WithWriteOff changes only when every item is deleted: with 2 of 3 deleted it stays
            // as it was; with 3 of 3 deleted and one lacking write-off it becomes false.
            if (deletedItems.Count == 0 || deletedItems.Count != order.Items.Length)
                return;

            order.WithWriteOff = deletedItems.All(i => i.WithWriteOff);
        }

        private static bool IsOrderLikelyCancelled(KitchenOrder order)
        {
            var srcOrder = order?.SourceKitchenOrder;
            if (srcOrder == null) return false;

            // An empty item list does not count as cancelled.
            if (srcOrder.Items != null && srcOrder.Items.Any() && srcOrder.Items.All(item => item.Deleted))
                return true;

            // An order whose base order is found with Deleted status also counts as cancelled.
            if (srcOrder.BaseOrderId != Guid.Empty)
            {
                var baseOrder = PluginContext.Operations.TryGetOrderById(srcOrder.BaseOrderId);
                if (baseOrder != null && baseOrder.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted)
                    return true;
            }

            return false;
        }
    }
}
