/*
 * Undoes a kitchen display action on one order by first offering the request to the multi-workshop
 * handler and, if that handler does not take it, running a screen-based undo. The screen-based
 * path checks the screen's settings and then finds the order, preferring the screen's cached copy.
 * When the screen has order-status predicates, it can restore the order's virtual status and
 * reverse bump side effects. It then gathers the requested item and modifier statuses, checks
 * every target before any of them is applied, and applies them in groups by status, items before
 * modifiers. Each successful path ends by refreshing the current screen and any other screens the
 * undo touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Helpers;
using Brarovo.Front.Api.WebKDS.Infrastructure;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public partial class FrontEventService
    {
        /// <summary>
        /// Returns an UndoResponse for expected failures rather than throwing. The out flag tells
        /// the caller whether the screen-based path ran (true) or the multi-workshop handler
        /// handled the undo (false).
        /// </summary>
        private UndoResponse UndoActionCore(Infrastructure.Http.Requests.UndoRequest request,
                Brarovo.Front.Api.Data.Security.ICredentials credentials, out bool legacyUndo)
        {
            // Starts as true so that every exit except a successful multi-workshop undo reports
            // the screen-based path, including the multi-workshop rejection below.
            legacyUndo = true;
            try
            {
                // The multi-workshop handler is asked only when it is configured and a request
                // exists. If TryUndo returns false, control falls through to the screen-based
                // undo.
                if (request != null && _multiWorkshop != null)
                {
                    try
                    {
                        // On success the response comes straight from the handler, and only the
                        // order's screen refresh is triggered here, with no screen code passed.
                        if (_multiWorkshop.TryUndo(request, credentials, out UndoResponse mwResponse))
                        {
                            legacyUndo = false;
                            _screenUpdateService.UpdateScreen("MultiWorkshopUndo", request.OrderId);
                            return mwResponse;
                        }
                    }
                    catch (MultiWorkshopException mwDenied)
                    {
                        // A rejection is turned into a failed response rather than rethrown. Only
                        // the exact message "MULTI_WORKSHOP_STALE_ACTION" maps to STALE_UNDO, and
                        // any other message maps to PERMISSION_DENIED.
                        PluginContext.Log.Warn($"[MultiWorkshop] Undo rejected: {mwDenied.Message}");
                        return new UndoResponse
                        {
                            OrderId = request.OrderId,
                            Success = false,
                            ErrorMessage = mwDenied.Message == "MULTI_WORKSHOP_STALE_ACTION"
                                ? UndoErrorCodes.STALE_UNDO
                                : UndoErrorCodes.PERMISSION_DENIED
                        };
                    }
                }

                PluginContext.Log.Info(
                    $"[UNDO] Starting undo action for order {request.OrderId}, screen '{request.ScreenCode}', reason: '{request.Reason}', actions count: {request.Actions?.Count ?? 0}");

                // Получаем все условия фильтров экрана
                var screenSettings = _settingsService.GetCached()?.Screens?.FirstOrDefault(x => x.Code == request.ScreenCode);
                // An unknown screen code is reported as INTERNAL_ERROR rather than as a bad
                // request, because the screen must exist in the cached settings for any of the
                // checks below.
                if (screenSettings == null)
                {
                    PluginContext.Log.Error($"[UNDO] Screen settings not found for screen '{request.ScreenCode}'");
                    return new UndoResponse
                    {
                        OrderId = request.OrderId,
                        Success = false,
                        ErrorMessage = UndoErrorCodes.INTERNAL_ERROR
                    };
                }

                // Если нету предикатов OrderStatus, проверяем экшины
                if (!screenSettings.HasOrderStatusPredicates &&
                    (request.Actions == null || !request.Actions.Any()))
                {
                    // Without order-status predicates the only possible work is per-item actions,
                    // so an empty or null action list leaves nothing to undo.
                    PluginContext.Log.Warn(
                        $"[UNDO] No actions provided in request for order {request.OrderId} (HasOrderStatusPredicates is false)");
                    return new UndoResponse
                    {
                        OrderId = request.OrderId,
                        Success = false,
                        ErrorMessage = UndoErrorCodes.NULL_REQUEST
                    };
                }

                // Если есть предикаты MainItem уже проверять не нужно
                var hasMainItemPredicates = screenSettings.MainItemPredicates != null && screenSettings.MainItemPredicates.Any();
                // The order-status route counts only when the screen supports it and the client
                // sent a target status. For example, a screen with status predicates but a null
                // OrderTargetStatus and no main-item predicates fails the next check.
                var hasOrderStatusInRequest = screenSettings.HasOrderStatusPredicates && request.OrderTargetStatus != null;

                // Если на экране есть условия, проверяем, соответствует ли заказ условиям на данном экране
                if (!hasMainItemPredicates && !hasOrderStatusInRequest)
                {
                    PluginContext.Log.Error($"[UNDO] MainItemPredicates not found for screen '{request.ScreenCode}'");
                    return new UndoResponse
                    {
                        OrderId = request.OrderId,
                        Success = false,
                        ErrorMessage = UndoErrorCodes.INTERNAL_ERROR
                    };
                }

                // CachedOrders is keyed by screen code. A missing screen entry, a null entry or an
                // order absent from it all give null, and the lookup then falls back to the live
                // order.
                var cachedOrder = _screenUpdateService.CachedOrders.TryGetValue(request.ScreenCode, out var cachedScreen)
                    ? cachedScreen?.Orders?.FirstOrDefault(x => x.Id == request.OrderId)
                    : null;

                // Prefer cached order to keep production filtering parity
                var order = cachedOrder?.SourceKitchenOrder
                            ?? PluginContext.Operations.TryGetKitchenOrderById(request.OrderId);

                // Both the cached source order and the live lookup can be null. Nothing has been
                // changed at this point, so returning here leaves no partial state.
                if (order == null)
                {
                    PluginContext.Log.Warn($"[UNDO] Order #{request.OrderId} not found in iikoFront");
                    return new UndoResponse
                    {
                        OrderId = request.OrderId,
                        Success = false,
                        ErrorMessage = UndoErrorCodes.ORDER_NOT_FOUND
                    };
                }

                PluginContext.Log.Info($"[UNDO] Order found: #{order.Number}, ID: {order.Id}, Items count: {order.Items.Count}");

                // Filled only by the bump side-effect step. Every later success path passes it to
                // UpdateAffectedScreens, so screens other than the requesting one are refreshed
                // too.
                var affectedScreenCodes = new List<string>(); //Сбор экранов, которые нужно обновить
                if (screenSettings.HasOrderStatusPredicates && request.OrderTargetStatus != null)
                {
                    try
                    {
                        // The virtual status is stored per order and per screen, so the same order
                        // can show a different status on other screens.
                        var targetStatus = _statusMapper.MapToKitchenOrderProcessingStatus(request.OrderTargetStatus.Value);
                        var currentVirtualStatus = _virtualStatusService.GetVirtualStatus(order.Id, request.ScreenCode);
                        PluginContext.Log.Info($"[UNDO] Changing order #{order.Number} VIRTUAL status from {currentVirtualStatus} to {targetStatus}");

                        // This is set before the bump undo and the sync to iiko. If either of
                        // those later throws, the catch below returns INTERNAL_ERROR, but the
                        // virtual status already set here is not restored in this method.
                        _virtualStatusService.SetVirtualStatus(order.Id, request.ScreenCode, targetStatus);

                        // Uses the modifier id when it is a non-empty Guid and the item id
                        // otherwise, then drops empty ids. For example, actions {Item A, Modifier
                        // M}, {Item B, no modifier} and {Item Empty, Modifier Empty} give [M, B].
                        var touchedItemIds = (request.Actions ?? new List<Infrastructure.Http.Requests.UndoAction>())
                            .Select(a => a.ModifierId is Guid mid && mid != Guid.Empty ? mid : a.ItemId)
                            .Where(id => id != Guid.Empty)
                            .ToList();
                        // Takes the last bump record for this order on this screen. Its side
                        // effects are undone before the manual status is synced.
                        var bumpRecord = _orderBumpUndo.TakeLast(order.Id, request.ScreenCode);

                        // The returned screen codes are added to the refresh list, whatever record
                        // came back.
                        affectedScreenCodes.AddRange(UndoBumpSideEffects(bumpRecord, order, credentials, touchedItemIds));
                        _virtualStatusService.SyncManualStatusToIiko(order.Id, order, targetStatus, credentials);
                        
                        PluginContext.Log.Info($"[UNDO] Order #{order.Number} virtual status changed successfully to {targetStatus}");
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the status block stops the undo before any item or
                        // modifier action is processed.
                        PluginContext.Log.Error($"[UNDO] Failed to change order #{order.Number} status: {ex.Message}", ex);
                        return new UndoResponse
                        {
                            OrderId = request.OrderId,
                            Success = false,
                            ErrorMessage = UndoErrorCodes.INTERNAL_ERROR
                        };
                    }
                }

                // Если нет элементов для обработки, отправляем обновление экрана с изменением статуса заказа
                if (request.Actions == null || !request.Actions.Any())
                {
                    // This is the order-status-only path. Its success refreshes the requesting
                    // screen and every affected screen, just as a full undo does.
                    PluginContext.Log.Info($"[UNDO] No items to process for order #{order.Number}, order status change completed");
                    _screenUpdateService.UpdateScreen("UndoAction", order.Id, request.ScreenCode);
                    UpdateAffectedScreens(order.Id, affectedScreenCodes);
                    return new UndoResponse
                    {
                        OrderId = request.OrderId,
                        Success = true,
                        ErrorMessage = null
                    };
                }

                // Missing ids are gathered across all actions rather than failing on the first
                // one, so the error log lists every missing id at once.
                var itemsNotFound = new List<Guid>();
                var modifiersNotFound = new List<Guid>();
                // These two maps only collect targets during the loop. Nothing is sent to iiko
                // until every action has been checked.
                var itemsWithStatuses = new Dictionary<Models.KitchenOrderItem, KitchenOrderItemProcessingStatus>();
                var modifiersWithStatuses = new Dictionary<Models.KitchenOrderModifier, KitchenOrderItemProcessingStatus>();
                // Read once so that every action maps its client status with the same setting,
                // even if the cached value changes during the loop.
                var packedStatusOnCookingEnabled = _restaurantCache.PackedStatusOnCookingEnabled;

                foreach (var action in request.Actions)
                {
                    PluginContext.Log.Info($"[UNDO] Processing action: ItemId={action.ItemId}, ModifierId={action.ModifierId}, TargetStatus={action.TargetStatus}");
                    
                    // Если ModifierId не null и не пустой, это модификатор - находим его в заказе
                    if (action.ModifierId != null && action.ModifierId.Value != Guid.Empty)
                    {
                        // The modifier route is chosen only for a non-empty ModifierId. An action
                        // with ModifierId equal to Guid.Empty is handled as a plain item.
                        var modifierId = action.ModifierId.Value;
                        
                        // Сначала пробуем найти модификатор в кэше
                        Models.KitchenOrderItem parentItemForModifier = null;
                        Models.KitchenOrderModifier cachedModifier = null;
                        
                        // The parent item is matched by the action's ItemId first and then by any
                        // item that holds the modifier. The modifier is then looked up in that
                        // item's Modifiers, then in UnfilteredSeparateModifiers.
                        if (cachedOrder?.Items != null)
                        {
                            // Пробуем найти родительский элемент по action.ItemId
                            parentItemForModifier = cachedOrder.Items.FirstOrDefault(x => x.Id == action.ItemId)
                                ?? cachedOrder.Items.FirstOrDefault(item => item.Modifiers?.Any(m => m.Id == modifierId) == true);
                            
                            // Ищем модификатор в найденном элементе
                            cachedModifier = parentItemForModifier?.Modifiers?.FirstOrDefault(x => x.Id == modifierId)
                                ?? parentItemForModifier?.UnfilteredSeparateModifiers?.FirstOrDefault(m => m.Id == modifierId);
                        }
                        
                        // Используем родительский элемент из кэша или из заказа
                        var parentCookingItem = parentItemForModifier?.SourceCookingItem;

                        // Используем модификатор из кэша или ищем в заказе
                        var modifierItem = cachedModifier?.SourceModifierItem ??
                                           FindKitchenOrderModifier(order, modifierId, out parentCookingItem);

                        // A modifier fails if its source is missing or deleted, or if the cached
                        // display model is marked deleted even though the source is not.
                        if (modifierItem == null || modifierItem.Deleted || cachedModifier?.Deleted == true)
                        {
                            PluginContext.Log.Warn($"[UNDO] Modifier {modifierId} not found or deleted in order #{order.Number}");
                            modifiersNotFound.Add(modifierId);
                            continue;
                        }

                        // A Cancelled target is skipped without being added to the not-found list,
                        // so a request made up only of Cancelled actions can still end in success.
                        if (action.TargetStatus == KDSItemKitchenStatus.Cancelled)
                        {
                            PluginContext.Log.Warn($"[UNDO] Cannot undo to Cancelled status for modifier {modifierId}");
                            continue;
                        }

                        // Маппим статус
                        var targetStatus = action.TargetStatus.MapKdsItemStatusToProcessingStatus(packedStatusOnCookingEnabled);

                        PluginContext.Log.Info(
                            $"[UNDO] Modifier {modifierId} in order #{order.Number} will be changed: {modifierItem.ProcessingStatus} -> {targetStatus} (KDSItemKitchenStatus from client: {action.TargetStatus}, packedStatusOnCookingEnabled: {packedStatusOnCookingEnabled})");
                        
                        // Используем кэшированную модель или создаём новую
                        var modifier = cachedModifier ?? new Models.KitchenOrderModifier
                        {
                            Id = modifierItem.Id,
                            KitchenId = modifierItem.Kitchen?.Id,
                            SourceModifierItem = modifierItem
                        };
                        
                        // There is no same-status check for modifiers, unlike items, so a modifier
                        // already at the target status is still sent. Assigning by key means a
                        // repeated key does not throw, and the later action's status replaces the
                        // earlier one.
                        modifiersWithStatuses[modifier] = targetStatus;
                    }
                    else
                    {
                        // Инчае ищем элемент по ItemId
                        var item = cachedOrder?.Items?.FirstOrDefault(x => x.Id == action.ItemId);
                        // The cached item's source is preferred, and the live order's items are
                        // searched only when the cache has no match or no source.
                        var cookingItem = item?.SourceCookingItem
                                          ?? order.Items?.FirstOrDefault(i => i.Id == action.ItemId);

                        if (cookingItem == null)
                        {
                            PluginContext.Log.Warn($"[UNDO] Item {action.ItemId} not found in order #{order.Number}");
                            itemsNotFound.Add(action.ItemId);
                            continue;
                        }

                        // A deleted item counts as not found, so a single deleted item fails the
                        // whole request below.
                        if (cookingItem.Deleted)
                        {
                            PluginContext.Log.Warn($"[UNDO] Item {action.ItemId} is deleted in order #{order.Number}");
                            itemsNotFound.Add(action.ItemId);
                            continue;
                        }
                        
                        PluginContext.Log.Info(
                            $"[UNDO] Item found: {action.ItemId}, Kitchen: '{cookingItem.Kitchen?.Name ?? "NULL"}', KitchenId: {cookingItem.Kitchen?.Id}, Current ProcessingStatus: {cookingItem.ProcessingStatus}, IsCookingStarted: {cookingItem.IsCookingStarted}");
                        
                        // The Cancelled check comes after the not-found and deleted checks, so a
                        // missing item still fails the request even when its target is Cancelled.
                        if (action.TargetStatus == KDSItemKitchenStatus.Cancelled)
                        {
                            PluginContext.Log.Warn($"[UNDO] Cannot undo to Cancelled status for item {action.ItemId}");
                            continue;
                        }

                        // Маппим статус
                        var targetStatus = action.TargetStatus.MapKdsItemStatusToProcessingStatus(packedStatusOnCookingEnabled);

                        // The comparison is made after mapping. For example, a client status that
                        // maps to the item's current processing status is skipped and adds no
                        // work.
                        if (cookingItem.ProcessingStatus == targetStatus)
                        {
                            PluginContext.Log.Info($"[UNDO] Item {action.ItemId} already at target status {targetStatus}, skipping");
                            continue;
                        }

                        PluginContext.Log.Info(
                            $"[UNDO] Item {action.ItemId} in order #{order.Number} will be changed: {cookingItem.ProcessingStatus} -> {targetStatus} (KDSItemKitchenStatus from client: {action.TargetStatus}, packedStatusOnCookingEnabled: {packedStatusOnCookingEnabled})");
                        
                        // Используем кэшированную модель или создаём новую
                        var kitchenItem = item ?? new Models.KitchenOrderItem
                        {
                            Id = cookingItem.Id,
                            SourceCookingItem = cookingItem
                        };
                        
                        // Reuses the cached model when there is one, so later changes go through
                        // the same object the screen cache holds.
                        itemsWithStatuses[kitchenItem] = targetStatus;
                    }
                }

                // This check runs after the whole loop and before any status change, so a single
                // bad id rejects the request with no item or modifier changed. An order-status
                // change made above still stands.
                if (itemsNotFound.Any() || modifiersNotFound.Any())
                {
                    PluginContext.Log.Error(
                        $"[UNDO] Items or modifiers not found/deleted in order #{order.Number}. Items: {string.Join(", ", itemsNotFound)}; Modifiers: {string.Join(", ", modifiersNotFound)}");
                    return new UndoResponse
                    {
                        OrderId = request.OrderId,
                        Success = false,
                        ErrorMessage = UndoErrorCodes.ITEMS_NOT_FOUND
                    };
                }

                // Reached when every action was Cancelled or already at its target. No status
                // change is needed, but the screens are still refreshed.
                if (!itemsWithStatuses.Any() && !modifiersWithStatuses.Any())
                {
                    PluginContext.Log.Warn($"[UNDO] No items or modifiers to update for order #{order.Number} after filtering");
                    _screenUpdateService.UpdateScreen("UndoAction", order.Id, request.ScreenCode);
                    UpdateAffectedScreens(order.Id, affectedScreenCodes);
                    return new UndoResponse
                    {
                        OrderId = request.OrderId,
                        Success = true,
                        ErrorMessage = null
                    };
                }

                // Grouping by target status lets each status be applied in one call. For example,
                // two items going to X and one to Y give two ChangeItemsStatus calls.
                var statusItemGroups = itemsWithStatuses.GroupBy(kvp => kvp.Value)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.Key).ToList());

                var statusModifierGroups = modifiersWithStatuses.GroupBy(kvp => kvp.Value)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.Key).ToList());

                PluginContext.Log.Info(
                    $"[UNDO] Grouped {itemsWithStatuses.Count} items and {modifiersWithStatuses.Count} modifiers into {statusItemGroups.Count + statusModifierGroups.Count} status groups for order #{order.Number}");
                // The groups are applied in turn. If one throws, the return in its catch leaves
                // earlier groups applied and skips later groups and all modifier groups.
                foreach (var statusGroup in statusItemGroups)
                {
                    var itemIds = string.Join(", ", statusGroup.Value.Select(x => x.Id));

                    try
                    {
                        PluginContext.Log.Info(
                            $"[UNDO] Applying status change to {statusGroup.Value.Count} items in order #{order.Number}: [{itemIds}] -> {statusGroup.Key}");

                        // Models without a source cooking item are dropped. A group with none left
                        // is skipped without failing the request.
                        var cookingItems = statusGroup.Value.Select(x => x?.SourceCookingItem)
                            .Where(x => x != null)
                            .ToList();

                        if (!cookingItems.Any())
                        {
                            PluginContext.Log.Warn($"[UNDO] Skipped status change for items [{itemIds}]: no source cooking items");
                            continue;
                        }

                        // The item call passes an empty modifier list. Modifiers are handled in
                        // the separate calls that follow.
                        _opsDispatcher.ChangeItemsStatus(
                            order, cookingItems, new List<IKitchenOrderModifierItem>(),
                            statusGroup.Key, credentials);

                        // Также делаем отдельные модификаторы на этих блюдах отменёнными
                        var separateModifiers = new List<IKitchenOrderModifierItem>();
                        // Collects the non-deleted separate modifiers of each item. Product items
                        // give their own Modifiers, and compound items give their primary,
                        // secondary and common modifiers together, with any null list treated as
                        // empty.
                        foreach (var item in statusGroup.Value)
                        {
                            var sourceCookingItem = item.SourceCookingItem;
                            if (sourceCookingItem == null) continue;

                            IReadOnlyList<IKitchenOrderModifierItem> itemModifiers = null;
                            if (sourceCookingItem is IKitchenOrderProductItem productItem)
                            {
                                itemModifiers = productItem.Modifiers;
                            }
                            else if (sourceCookingItem is IKitchenOrderCompoundItem compoundItem)
                            {
                                // Для compound items объединяем модификаторы из primary и secondary components
                                var compoundModifiers = new List<IKitchenOrderModifierItem>();
                                if (compoundItem.PrimaryComponent != null)
                                    compoundModifiers.AddRange(compoundItem.PrimaryComponent.Modifiers ??
                                                               new List<IKitchenOrderModifierItem>());
                                if (compoundItem.SecondaryComponent != null)
                                    compoundModifiers.AddRange(compoundItem.SecondaryComponent.Modifiers ??
                                                               new List<IKitchenOrderModifierItem>());
                                compoundModifiers.AddRange(compoundItem.CommonModifiers ??
                                                           new List<IKitchenOrderModifierItem>());
                                itemModifiers = compoundModifiers;
                            }

                            // Item types other than product or compound leave itemModifiers null
                            // and add nothing.
                            if (itemModifiers != null)
                            {
                                // Берём только отдельные модификаторы для отмены
                                var itemSeparateModifiers = itemModifiers
                                    .Where(m => !m.Deleted && m.IsSeparate).ToList();
                                separateModifiers.AddRange(itemSeparateModifiers);
                            }
                        }
                        
                        // Групируем отдельные модификаторы по статусу, чтобы их обработать
                        if (separateModifiers.Any())
                        {
                            // Separate modifiers are grouped by the ProcessingStatus read from the
                            // held item objects, and that same status is re-applied in a
                            // modifiers-only call.
                            foreach (var separateModifierStatusGroup in separateModifiers
                                .GroupBy(m => m.ProcessingStatus))
                            {
                                // Modifiers that also appear by Id among the explicitly requested
                                // modifiers are left out. The modifier step below sets their
                                // requested status, and this step must not apply a different one.
                                var modifiersToChange = new List<IKitchenOrderModifierItem>();
                                foreach (var modifier in separateModifierStatusGroup)
                                {
                                    // Этот модификатор изменился в шаблоне, пропускаем его
                                    // (он будет обработан в шаблоне модификаторов)
                                    if (modifiersWithStatuses.Keys.Any(m => m.Id == modifier.Id))
                                    {
                                        PluginContext.Log.Info($"[UNDO] Skipping revert for separated modifier {modifier.Id} - will be handled in modifier update step");
                                        continue;
                                    }

                                    PluginContext.Log.Info($"[UNDO] Reverting status for separated modifier {modifier.Id} (Kitchen: {modifier.Kitchen?.Name}) back to {modifier.ProcessingStatus}");
                                    modifiersToChange.Add(modifier);
                                }

                                // A status group whose modifiers were all skipped makes no call.
                                if (modifiersToChange.Any())
                                {
                                    _opsDispatcher.ChangeItemsStatus(
                                        order, new List<IKitchenOrderCookingItem>(), modifiersToChange,
                                        separateModifierStatusGroup.Key, credentials);
                                }
                            }
                        }

                        PluginContext.Log.Info(
                            $"[UNDO] Successfully changed status for items [{itemIds}] to {statusGroup.Key} in order #{order.Number}");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(
                            $"[UNDO] FAILED to change status for items [{itemIds}] to {statusGroup.Key} in order #{order.Number}: {ex.Message}", ex);
                        return new UndoResponse
                        {
                            OrderId = request.OrderId,
                            Success = false,
                            ErrorMessage = UndoErrorCodes.INTERNAL_ERROR
                        };
                    }
                }

                // Используем кэшированные модельки или получаем свежий заказ после изменения элементов, чтобы убедиться, что ссылки на модификаторы актуальны
                if (statusItemGroups.Any() && statusModifierGroups.Any())
                {
                    PluginContext.Log.Info($"[UNDO] Re-fetching kitchen order {order.Id} after item changes to ensure fresh modifier references");
                    // The order is fetched again only when both item and modifier groups exist,
                    // because only then can the item changes above have made the held modifier
                    // references stale.
                    var refreshedOrder = PluginContext.Operations.TryGetKitchenOrderById(order.Id);
                    // If the refetch returns null, the earlier order and modifier references are
                    // used unchanged.
                    if (refreshedOrder != null)
                    {
                        order = refreshedOrder;
                        
                        // Обновляем ссылки на модификаторы свежими данными
                        foreach (var modifierStatusGroup in statusModifierGroups)
                        {
                            foreach (var modifier in modifierStatusGroup.Value)
                            {
                                // Writing the fresh reference into SourceModifierItem also changes
                                // the cached display model, when the modifier came from the cache.
                                var freshModifier = FindKitchenOrderModifier(order, modifier.Id, out var _);
                                if (freshModifier != null)
                                {
                                    modifier.SourceModifierItem = freshModifier;
                                    PluginContext.Log.Info($"[UNDO] Updated modifier {modifier.Id} reference from fresh kitchen order");
                                }
                            }
                        }
                    }
                }

                // Modifier groups are applied after all item groups, so a requested modifier
                // status takes effect after any parent item change.
                foreach (var statusGroup in statusModifierGroups)
                {
                    var modifierIds = string.Join(", ", statusGroup.Value.Select(x => x.Id));

                    try
                    {
                        PluginContext.Log.Info(
                            $"[UNDO] Applying status change to {statusGroup.Value.Count} modifiers in order #{order.Number}: [{modifierIds}] -> {statusGroup.Key}");

                        // As with items, models with no source are dropped, and a group left empty
                        // is skipped rather than failing.
                        var modifierItems = statusGroup.Value.Select(x => x?.SourceModifierItem)
                            .Where(x => x != null)
                            .ToList();

                        if (!modifierItems.Any())
                        {
                            PluginContext.Log.Warn($"[UNDO] Skipped status change for modifiers [{modifierIds}]: no source modifier items");
                            continue;
                        }

                        _opsDispatcher.ChangeItemsStatus(
                            order, new List<IKitchenOrderCookingItem>(), modifierItems, 
                            statusGroup.Key, credentials);

                        PluginContext.Log.Info(
                            $"[UNDO] Successfully changed status for modifiers [{modifierIds}] to {statusGroup.Key} in order #{order.Number}");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(
                            $"[UNDO] FAILED to change status for modifiers [{modifierIds}] to {statusGroup.Key} in order #{order.Number}: {ex.Message}", ex);
                        // A failure here leaves every item group and any earlier modifier groups
                        // applied. Only the response reports the failure.
                        return new UndoResponse
                        {
                            OrderId = request.OrderId,
                            Success = false,
                            ErrorMessage = UndoErrorCodes.INTERNAL_ERROR
                        };
                    }
                }

                // The requesting screen is refreshed first, then the other screens collected from
                // the bump undo.
                _screenUpdateService.UpdateScreen("UndoAction", order.Id, request.ScreenCode);
                UpdateAffectedScreens(order.Id, affectedScreenCodes);

                PluginContext.Log.Info(
                    $"[UNDO] Undo action completed successfully for order #{order.Number} (ID: {request.OrderId}), updated {itemsWithStatuses.Count} items and {modifiersWithStatuses.Count} modifiers");
                return new UndoResponse
                {
                    OrderId = request.OrderId,
                    Success = true,
                    ErrorMessage = null
                };
            }
            catch (Exception ex)
            {
                // These two exception types, when they reach this handler, go back to the caller
                // unchanged. Any other exception becomes an INTERNAL_ERROR response.
                if (ex is PermissionDeniedException || ex is MultiWorkshopException)
                    throw;

                PluginContext.Log.Error($"[UNDO] Unexpected error for order {request.OrderId}", ex);
                return new UndoResponse
                {
                    OrderId = request.OrderId,
                    Success = false,
                    ErrorMessage = UndoErrorCodes.INTERNAL_ERROR
                };
            }
        }
    }
}
