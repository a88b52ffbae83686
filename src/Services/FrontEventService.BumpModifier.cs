/*
 * Moves a single kitchen modifier to its next status on a kitchen display screen. Helpers find the
 * modifier's parent dish, start that dish cooking first, collect or bump separate modifiers by
 * screen predicates, and record deleted rows as dismissed. BumpModifier first offers the request
 * to the multi-workshop path. Otherwise it resolves the modifier from the screen's cached orders
 * or, failing that, from the kitchen order itself. The screen's main-item predicates, matched by
 * production place and displayed status, decide the target status. Deleted rows never change
 * status; they go to the bump storage that SaveDeletedItemsDismissal also fills, keyed by order,
 * item and screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Обработка внутренних событий внешнего api фронта
    /// </summary>
    public partial class FrontEventService
    {
        /// <summary>
        /// Пометить модификатор как пробитый для конкретного экрана
        /// </summary>
        /// <param name="orderId">Гуид заказа</param>
        /// <param name="modifierId">Гуид модификатора</param>
        /// <param name="screenCode">Код экрана</param>
        /// <param name="credentials"></param>
        /// <param name="operationId"></param>
        public void BumpModifier(Guid orderId, Guid modifierId, string screenCode, ICredentials credentials = null, Guid? operationId = null)
        {
            // The outer catch logs and swallows every exception except PermissionDeniedException
            // and MultiWorkshopException, so callers only ever see those two kinds. Everything
            // else ends here, including failures rethrown by the inner catch.
            try
            {
                // When the multi-workshop path reports that it handled the request, nothing below
                // runs; the modifier id is passed along with the kind string "modifier".
                if (TryMultiWorkshopBump(orderId, screenCode, "modifier", modifierId, null, operationId, credentials))
                {
                    return; // Multi-workshop bump handled
                }
                
                // Fallback to original implementation
                var ordersData = _screenUpdateService.CachedOrders.TryGetValue(screenCode, out var screen) ? screen : null;
                // The cached screen copy is optional. If the screen or order isn't cached, order
                // stays null and the kitchen order is fetched by id through Operations, which
                // leaves modifierModel and item null below.
                var order = ordersData?.Orders?.FirstOrDefault(x => x.Id == orderId);
                var kitchenOrder = order?.SourceKitchenOrder ?? PluginContext.Operations.TryGetKitchenOrderById(orderId);
                
                PluginContext.Log.Info($"Bump modifier {modifierId} {order?.Number ?? kitchenOrder?.Number} from screen {screenCode}");
                
                if (kitchenOrder == null)
                {
                    PluginContext.Log.Warn($"BumpModifier: kitchenOrder is not found {orderId}");
                    return;
                }

                // Searches every cached item's modifier list for the id, skipping null items and
                // null modifiers so a partly filled cache doesn't throw.
                var modifierModel = order?.Items?
                    .Where(i => i?.Modifiers != null)
                    .SelectMany(i => i.Modifiers)
                    .FirstOrDefault(m => m != null && m.Id == modifierId);

                // Only modifiers shown separately can be bumped on their own. When the cache holds
                // no model, this check is skipped and the bump continues from kitchen order data
                // alone.
                if (modifierModel != null && !modifierModel.IsSeparate)
                {
                    PluginContext.Log.Warn($"BumpModifier: modifier {modifierId} is not marked as separate. Skip bump.");
                    return;
                }

                // The parent dish comes from the first cached item whose modifiers include the id.
                var item = order?.Items?.FirstOrDefault(i => i?.Modifiers != null && i.Modifiers.Any(m => m != null && m.Id == modifierId));
                var parentCookingItem = item?.SourceCookingItem;

                // The kitchen modifier comes either from the cached model or from a search of the
                // kitchen order by BaseOrderModifierId. When the model exists but the cache gave
                // no parent, the search still runs, but only to fill parentCookingItem; its return
                // value is discarded.
                var modifier = modifierModel?.SourceModifierItem;
                if (modifier == null)
                {
                    modifier = FindKitchenOrderModifier(kitchenOrder, modifierId, out var sourceParent);
                    if (modifier == null)
                    {
                        PluginContext.Log.Warn($"BumpModifier: source modifier {modifierId} not found in kitchen order {kitchenOrder.Number}");
                        return;
                    }
                    // A parent found in the cache is kept; the searched parent only fills a gap.
                    parentCookingItem ??= sourceParent;
                }
                else if (parentCookingItem == null)
                {
                    FindKitchenOrderModifier(kitchenOrder, modifierId, out parentCookingItem);
                }
                
                // Логика для удаленных модификаторов
                if (modifier.Deleted || (modifierModel != null && modifierModel.Deleted))
                {
                    // A modifier deleted in either the kitchen order or the cached model is not
                    // moved to any status. The bump is recorded per order, modifier and screen,
                    // and the screen is refreshed. This runs before the Served check, so a deleted
                    // modifier that is already served is still recorded.
                    PluginContext.Log.Info($"Deleted modifier OK {kitchenOrder.Number}");
                    _itemBumpStorage.AddData(new BumpItemRecord
                    {
                        OrderId = orderId,
                        ItemId = modifierId,
                        ScreenCode = screenCode,
                        DateTime = DateTime.Now
                    });
                    _screenUpdateService.UpdateScreen(nameof(BumpModifier), kitchenOrder.Id, screenCode);
                    return;
                }

                // A served modifier is the end of the line, so the request stops here with a
                // warning instead of an error.
                if (modifier.ProcessingStatus == KitchenOrderItemProcessingStatus.Served)
                {
                    PluginContext.Log.Warn($"BumpModifier: modifier {modifierId} already served for order {kitchenOrder.Number}");
                    return;
                }

                var settings = _settingsService.GetCached();
                // If no screen matches the code, the first configured screen is used. With no
                // screens at all, settingsScreen is null, and the null predicates check below
                // stops the bump.
                var settingsScreen = settings?.Screens?.FirstOrDefault(x => x.Code == screenCode)
                                     ?? settings?.Screens?.FirstOrDefault();

                // Screens configured with order status predicates refuse modifier bumps outright.
                if (settingsScreen?.HasOrderStatusPredicates == true)
                {
                    PluginContext.Log.Info($"BumpModifier: blocked on independent-status screen {screenCode} for modifier {modifierId} (order {kitchenOrder.Number})");
                    return;
                }

                var predicates = settingsScreen?.MainItemPredicates;
                
                if (predicates == null)
                {
                    PluginContext.Log.Warn($"BumpModifier: mainItemPredicates is empty");
                    return;
                }

                // Создаем ключ для поиска предиката
                var webKitchenStatus = modifier.ProcessingStatus.MapToWebKitchenStatusInt(modifier.EstimatedCookingBeginTime.HasValue);
                PluginContext.Log.Info($"BumpModifier: Looking for predicate - ProcessingStatus: {modifier.ProcessingStatus}, " +
                                           $"WebKitchenStatus: {(WebKitchenStatus)webKitchenStatus}, ProductionPlace: {modifier.Kitchen?.Id}");
                
                // The first predicate wins when its production place equals the modifier's kitchen
                // id and its shown status equals the mapped display status. If two predicates
                // share both, the earlier one in the list decides. The mapping also receives
                // whether an estimated cooking start time is set.
                var predicate = predicates
                    .FirstOrDefault(x => x.ProductionPlace == modifier.Kitchen?.Id
                                         && (int)x.ShowStatus == webKitchenStatus);

                if (predicate == null)
                {
                    PluginContext.Log.Warn($"BumpModifier: predicate is not found for modifier {modifierId} ProductionPlace: {modifier.Kitchen?.Id} WebKitchenStatus: {(WebKitchenStatus)webKitchenStatus}");
                    return;
                }

                // A matching predicate with no target status stops the bump, which is logged as a
                // warning.
                if (!predicate.BumpToStatus.HasValue)
                {
                    PluginContext.Log.Warn($"BumpModifier: predicate for modifier {modifierId} has no bump target");
                    return;
                }

                var targetStatus = predicate.BumpToStatus.Value.MapToProcessingStatus();

                try
                {
                    // The parent dish is started before the modifier moves. Failures in that step
                    // are logged inside it and don't block the modifier bump, except permission
                    // and multi-workshop errors.
                    StartParentCookingIfNeeded(kitchenOrder, parentCookingItem, modifierId, credentials);

                    PluginContext.Log.Info($"Start bump modifier {modifierId} from {webKitchenStatus}({modifier.ProcessingStatus}) to {targetStatus}({predicate.BumpToStatus.Value})");

                    // Only the modifier changes status here; the cooking item list is passed
                    // empty.
                    _opsDispatcher.ChangeItemsStatus(
                        kitchenOrder,
                        new List<IKitchenOrderCookingItem>(),
                        new List<IKitchenOrderModifierItem> { modifier },
                        targetStatus,
                        credentials);

                    PluginContext.Log.Info($"Bump modifier {modifierId} finished");
                }
                catch (Exception e)
                {
                    // Logs with the order number and rethrows, so the outer catch decides whether
                    // the exception reaches the caller.
                    PluginContext.Log.Error($"Bump modifier ERROR! {modifierId} {kitchenOrder.Number}, message: {e.Message}");
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (ex is Exceptions.PermissionDeniedException || ex is MultiWorkshopException) throw;
                PluginContext.Log.Error("Error while bumping modifier", ex);
            }
        }

        /// <summary>
        /// Walks the kitchen order's items in order and returns the first modifier whose
        /// BaseOrderModifierId equals the id, reporting its owner through parentCookingItem.
        /// Products are checked on their own modifiers. Compound items are checked on common
        /// modifiers, then the primary component's, then the secondary's. A component that isn't
        /// itself a cooking item falls back to the compound as parent. A null order, null item
        /// list, empty id or no match gives null with a null parent.
        /// </summary>
        private static IKitchenOrderModifierItem FindKitchenOrderModifier(
            IKitchenOrder kitchenOrder, 
            Guid modifierId,
            out IKitchenOrderCookingItem parentCookingItem)
        {
            // Set first so that every early return leaves the out value null.
            parentCookingItem = null;
            if (kitchenOrder?.Items == null || modifierId == Guid.Empty)
                return null;

            foreach (var cookingItem in kitchenOrder.Items)
            {
                if (cookingItem is IKitchenOrderProductItem product)
                {
                    var productModifier = FindKitchenModifier(product.Modifiers, modifierId);
                    if (productModifier != null)
                    {
                        parentCookingItem = product;
                        return productModifier;
                    }
                    // A product item is never examined as a compound, even if it also implements
                    // that interface.
                    continue;
                }

                if (cookingItem is not IKitchenOrderCompoundItem compound)
                    continue;

                var compoundModifier = FindKitchenModifier(compound.CommonModifiers, modifierId);
                if (compoundModifier != null)
                {
                    parentCookingItem = compound;
                    return compoundModifier;
                }

                var primaryModifier = FindKitchenModifier(compound.PrimaryComponent?.Modifiers, modifierId);
                if (primaryModifier != null)
                {
                    parentCookingItem = compound.PrimaryComponent as IKitchenOrderCookingItem ?? compound;
                    return primaryModifier;
                }

                var secondaryModifier = FindKitchenModifier(compound.SecondaryComponent?.Modifiers, modifierId);
                if (secondaryModifier != null)
                {
                    parentCookingItem = compound.SecondaryComponent as IKitchenOrderCookingItem ?? compound;
                    return secondaryModifier;
                }
            }

            return null;
        }

        private static IKitchenOrderModifierItem FindKitchenModifier(
            IEnumerable<IKitchenOrderModifierItem> modifiers,
            Guid modifierId)
        {
            // Matches on BaseOrderModifierId rather than the modifier's own Id. A null list yields
            // null, which lets callers pass a missing component's modifiers directly.
            return modifiers?.FirstOrDefault(m => m.BaseOrderModifierId == modifierId);
        }

        /// <summary>
        /// Запускает приготовление родительского блюда, если оно еще не начато
        /// </summary>
        /// <param name="kitchenOrder">Заказ на кухне</param>
        /// <param name="parentCookingItem">Родительский элемент приготовления</param>
        /// <param name="modifierId">Гуид модификатора (для логов)</param>
        /// <param name="credentials"></param>
        private void StartParentCookingIfNeeded(
            IKitchenOrder kitchenOrder,
            IKitchenOrderCookingItem parentCookingItem,
            Guid modifierId,
            ICredentials credentials = null)
        {
            // Without a parent, only this start step is skipped; the caller still bumps the
            // modifier.
            if (parentCookingItem == null)
            {
                PluginContext.Log.Warn($"StartParentCookingIfNeeded: parentCookingItem is null for modifier {modifierId}");
                return;
            }

            // Проверяем, начато ли уже приготовление
            if (parentCookingItem.IsCookingStarted)
            {
                PluginContext.Log.Info($"StartParentCookingIfNeeded: Parent item {parentCookingItem.Id} already cooking, skip");
                return;
            }

            // Проверяем, что статус действительно "Новый"
            if (parentCookingItem.ProcessingStatus != KitchenOrderItemProcessingStatus.Idle)
            {
                PluginContext.Log.Info($"StartParentCookingIfNeeded: Parent item {parentCookingItem.Id} status is {parentCookingItem.ProcessingStatus}, skip");
                return;
            }

            try
            {
                PluginContext.Log.Info($"StartParentCookingIfNeeded: Starting cooking for parent item {parentCookingItem.Id} " +
                    $"(Course: {parentCookingItem.Course}, Kitchen: {parentCookingItem.Kitchen?.Name})");

                // Both checks must pass: the item has not started cooking and is still Idle. It is
                // then moved to Processing1 on its own, with an empty modifier list.
                _opsDispatcher.ChangeItemsStatus(
                    kitchenOrder,
                    new List<IKitchenOrderCookingItem> { parentCookingItem },
                    new List<IKitchenOrderModifierItem>(),
                    KitchenOrderItemProcessingStatus.Processing1,
                    credentials);

                PluginContext.Log.Info($"StartParentCookingIfNeeded: Parent item {parentCookingItem.Id} cooking started successfully");
            }
            catch (Exception ex)
            {
                // Permission and multi-workshop errors propagate and abort the whole bump. Any
                // other failure is only a warning, and the modifier bump continues.
                if (ex is Exceptions.PermissionDeniedException || ex is MultiWorkshopException) throw;
                PluginContext.Log.Warn($"StartParentCookingIfNeeded: Failed to start cooking for parent item {parentCookingItem.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Собирает отдельные модификаторы, требующие bump'а по предикатам
        /// </summary>
        private static void CollectSeparateModifiersForBump(
            KitchenOrderItem item,
            List<MainItemPredicate> predicates,
            Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus> modifiersToUpdate)
        {
            // Fills modifiersToUpdate without changing any status. A null item, modifier list or
            // predicate list adds nothing.
            if (item?.Modifiers == null || predicates == null)
                return;

            foreach (var modifier in item.Modifiers)
            {
                // Skips modifiers that aren't shown separately or that have no kitchen source
                // item, because the status to match is read from that source.
                if (modifier?.IsSeparate != true || modifier.SourceModifierItem == null)
                    continue;

                // A modifier already in the map keeps its first recorded target, so later calls
                // don't overwrite it.
                if (modifiersToUpdate.ContainsKey(modifier))
                    continue;

                var modifierStatus = modifier.SourceModifierItem.ProcessingStatus;
                var modifierKdsStatus = modifier.SourceModifierItem.ProcessingStatus.MapToWebKitchenStatus(
                    modifier.SourceModifierItem.EstimatedCookingBeginTime.HasValue);

                // Проверяем, требует ли этот модификатор bump для текущего статуса
                var predicate = predicates.FirstOrDefault(x =>
                    x.ProductionPlace == modifier.KitchenId &&
                    x.ShowStatus == modifierKdsStatus);

                // Here the place is the cached KitchenId, and statuses are compared as enum values
                // rather than ints. A match without BumpToStatus adds nothing.
                if (predicate != null)
                {
                    if (predicate.BumpToStatus.HasValue)
                    {
                        var targetStatus = predicate.BumpToStatus.Value.MapToProcessingStatus();
                        modifiersToUpdate[modifier] = targetStatus;
                        
                        PluginContext.Log.Info($"CollectSeparateModifiersForBump: modifier {modifier.Id} " +
                            $"from {modifierStatus}({modifierKdsStatus}) to {targetStatus}({predicate.BumpToStatus})");
                    }
                }
            }
        }

        /// <summary>
        /// Bump одного отдельного модификатора на основе его текущего статуса
        /// </summary>
        private void BumpSeparateModifierByPredicate(
            IKitchenOrder kitchenOrder,
            KitchenOrderModifier modifier,
            List<MainItemPredicate> predicates,
            ICredentials credentials = null)
        {
            // This path doesn't check IsSeparate, deletion, served status or the parent dish. It
            // only maps the current status through the predicates and applies the target. A null
            // source or null predicates, no match, or a match without a target all return
            // silently.
            if (modifier?.SourceModifierItem == null || predicates == null)
                return;

            var modifierStatus = modifier.SourceModifierItem.ProcessingStatus;
            var modifierKdsStatus = modifier.SourceModifierItem.ProcessingStatus.MapToWebKitchenStatus(
                modifier.SourceModifierItem.EstimatedCookingBeginTime.HasValue);

            var predicate = predicates.FirstOrDefault(x =>
                x.ProductionPlace == modifier.KitchenId &&
                x.ShowStatus == modifierKdsStatus);

            if (predicate?.BumpToStatus == null)
                return;

            var targetStatus = predicate.BumpToStatus.Value.MapToProcessingStatus();

            try
            {
                PluginContext.Log.Info($"BumpSeparateModifierByPredicate: modifier {modifier.Id} " +
                    $"from {modifierStatus}({modifierKdsStatus}) to {targetStatus}({predicate.BumpToStatus})");

                _opsDispatcher.ChangeItemsStatus(
                    kitchenOrder,
                    new List<IKitchenOrderCookingItem>(),
                    new List<IKitchenOrderModifierItem> { modifier.SourceModifierItem },
                    targetStatus,
                    credentials);
            }
            catch (Exception ex)
            {
                // Only permission and multi-workshop errors reach the caller; any other failure
                // becomes a warning.
                if (ex is Exceptions.PermissionDeniedException || ex is MultiWorkshopException) throw;
                PluginContext.Log.Warn($"BumpSeparateModifierByPredicate: Failed to bump modifier {modifier.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Сохранить информацию об удаленных позициях для конкретного экрана
        /// </summary>
        private void SaveDeletedItemsDismissal(WebKDS.Models.KitchenOrder order, string screenCode)
        {
            // Collects the ids already recorded for this order on this screen. HashSet.Add returns
            // false for them, so repeated calls write no duplicate records. A null storage result
            // is treated as empty.
            var bumpedIds = new HashSet<Guid>((_itemBumpStorage.GetData() ?? Array.Empty<BumpItemRecord>())
                .Where(record => record.OrderId == order.Id && record.ScreenCode == screenCode)
                .Select(record => record.ItemId));
            // One timestamp is shared by every record written in this call.
            var now = DateTime.Now;

            foreach (var item in order.Items ?? Array.Empty<WebKDS.Models.KitchenOrderItem>())
            {
                if (item == null)
                    continue;

                // Deleted items are recorded only when they aren't separate, while deleted
                // modifiers below are recorded whatever their IsSeparate flag. Add is evaluated
                // last, so an id is claimed only when the other conditions hold.
                if (!item.IsSeparate && item.Deleted && bumpedIds.Add(item.Id))
                {
                    _itemBumpStorage.AddData(new BumpItemRecord
                    {
                        OrderId = order.Id,
                        ItemId = item.Id,
                        ScreenCode = screenCode,
                        DateTime = now
                    });
                }

                // Modifiers are scanned even on items that aren't deleted, so a single removed
                // modifier under a live dish is still recorded.
                foreach (var modifier in item.Modifiers ?? new List<WebKDS.Models.KitchenOrderModifier>())
                {
                    if (modifier == null || !modifier.Deleted)
                        continue;
                    
                    if (bumpedIds.Add(modifier.Id))
                    {
                        _itemBumpStorage.AddData(new BumpItemRecord
                        {
                            OrderId = order.Id,
                            ItemId = modifier.Id,
                            ScreenCode = screenCode,
                            DateTime = now
                        });
                    }
                }
            }
        }
    }
}
