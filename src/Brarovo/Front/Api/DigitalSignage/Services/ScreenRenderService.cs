/*
 * Narrows a kitchen order to what one KDS screen should display, and removes items that screen has
 * skipped. ProjectOrderForScreen first applies the screen's order-status predicates, which are
 * bypassed for orders that look cancelled. It then keeps only dishes or separate modifiers whose
 * kitchen id matches a production place from the screen's main item predicates. It changes and
 * returns the same order, or returns null when the screen shows nothing of it.
 * ApplySkipItemsFilter drops items and modifiers whose ids appear in the screen's bump records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.DigitalSignage.Models;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    /// <summary>
    /// Проецирует заказы из внутренней модели на модель экрана с учётом предикатов.
    /// Фильтрует блюда по точкам приготовления и статусам заказа.
    /// </summary>
    public class ScreenRenderService
    {
        public KitchenOrder ProjectOrderForScreen(KitchenOrder sourceOrder, KdsScreenDto screen)
        {
            // A null order comes back as null, and a null screen returns the order unfiltered.
            if (sourceOrder == null || screen == null) return sourceOrder;
            // Orders that look cancelled skip the status check and go straight to item filtering.
            if (screen.HasOrderStatusPredicates && !IsOrderLikelyCancelled(sourceOrder))
            {
                var currentProcessingStatus = sourceOrder.SourceKitchenOrder?.ProcessingStatus;
                // When status predicates exist, an order with no processing status is hidden.
                if (currentProcessingStatus == null) return null;
                if (screen.OrderStatusPredicates?.Any(p => p.ShowStatus == currentProcessingStatus.Value) != true) return null;
            }

            var predicates = screen.MainItemPredicates;
            var hasPredicates = predicates?.Any() == true;
            // A screen with no main item predicates shows no orders: it returns null rather than
            // an empty order.
            if (!hasPredicates) return null;

            // Collects the distinct production places; for example, predicates for places A, A and
            // B give [A, B].
            var screenCookingPlaces = (predicates ?? new List<MainItemPredicate>())
                .Where(p => p != null)
                .Select(p => p.ProductionPlace)
                .Distinct()
                .ToList();

            if (!screenCookingPlaces.Any()) return null;

            var filteredItems = new List<KitchenOrderItem>();
            // The item objects from sourceOrder.Items are changed in place and reused, not copied.
            foreach (var item in sourceOrder.Items ?? Array.Empty<KitchenOrderItem>())
            {
                if (item == null) continue;
                var itemMatches = item.KitchenId.HasValue && screenCookingPlaces.Contains(item.KitchenId.Value);

                // Only modifiers flagged IsSeparate are checked on their own; other modifiers stay
                // only when their dish matches.
                var separateModifiers = (item.Modifiers ?? new List<KitchenOrderModifier>())
                    .Where(m => m?.IsSeparate == true)
                    .ToList();

                if (!separateModifiers.Any())
                {
                    if (itemMatches)
                        filteredItems.Add(item);

                    continue;
                }

                var allSeparateModifiers = separateModifiers.ToList();
                var matchedSeparateModifiers = separateModifiers
                    .Where(m => m.KitchenId.HasValue && screenCookingPlaces.Contains(m.KitchenId.Value))
                    .ToList();

                if (!itemMatches && !matchedSeparateModifiers.Any())
                    continue;

                // A matching dish is shown whole with all its modifiers, and the full list of its
                // separate modifiers is kept in UnfilteredSeparateModifiers.
                if (itemMatches)
                {
                    item.IsSeparate = false;
                    item.UnfilteredSeparateModifiers = allSeparateModifiers;
                    filteredItems.Add(item);
                    continue;
                }

                // A non-matching dish with matching separate modifiers is shown read-only and
                // carries only those modifiers. For example, a dish on kitchen X with separate
                // modifiers on Y and Z appears on a Y screen with just the Y modifier.
                item.IsSeparate = true;
                item.IsReadOnly = true;
                item.UnfilteredSeparateModifiers = allSeparateModifiers;
                item.Modifiers = matchedSeparateModifiers.Select(modifier =>
                {
                    modifier.IsSeparate = true;
                    if (!modifier.IsReadOnly && modifier.SourceModifierItem == null)
                        modifier.IsReadOnly = false;
                    return modifier;
                }).ToList();

                if (item.Modifiers.Any())
                    filteredItems.Add(item);
            }

            // An order with no matching items comes back with an empty Items array, not null.
            sourceOrder.Items = filteredItems.ToArray();
            return sourceOrder;

        }

        /// <summary>
        /// Убирает из order.Items блюда, помеченные как снятые (skip) для данного экрана.
        /// </summary>
        public void ApplySkipItemsFilter(KitchenOrder order, List<WebKDS.Storage.BumpItemRecord> screenSkipItems)
        {
            // If either list is null, the order is left untouched.
            if (order?.Items == null || screenSkipItems == null) return;

            // Item ids and modifier ids are checked against one set, so a bump record removes
            // whichever item or modifier carries its ItemId.
            var skippedIds = new HashSet<Guid>(screenSkipItems.Select(i => i.ItemId));
            order.Items = order.Items.Where(item => !skippedIds.Contains(item.Id)).ToArray();

            // Фильтруем модификаторы
            foreach (var item in order.Items)
            {
                if (item.Modifiers != null)
                    item.Modifiers = item.Modifiers.Where(m => !skippedIds.Contains(m.Id)).ToList();
            }
        }

        /// <summary>
        /// Проверяет, был ли заказ отменён (все блюда помечены как deleted, или базовый заказ удалён).
        /// </summary>
        private static bool IsOrderLikelyCancelled(KitchenOrder order)
        {
            var sourceOrder = order?.SourceKitchenOrder;
            // With no source order, the order is not treated as cancelled.
            if (sourceOrder == null) return false;

            // The order counts as cancelled when every source item is marked Deleted; an empty
            // item list does not count.
            if (sourceOrder.Items != null && sourceOrder.Items.Any())
            {
                if (sourceOrder.Items.All(item => item.Deleted)) return true;
            }

            // Guid.Empty means there is no base order; otherwise the base order is looked up, and
            // a Deleted status marks this order as cancelled.
            if (sourceOrder.BaseOrderId != Guid.Empty)
            {
                var baseOrder = PluginContext.Operations.TryGetOrderById(sourceOrder.BaseOrderId);
                if (baseOrder?.Status == Data.Orders.OrderStatus.Deleted) return true;
            }

            return false;
        }
    }
}
