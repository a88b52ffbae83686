/*
 * Reverts a kitchen order on one KDS screen to earlier states when the client sends an undo
 * request. The order's virtual status for that screen can be set back, along with the processing
 * status of chosen items and modifiers. The request is checked against the screen settings, and
 * the order is found in the screen cache or fetched from the front operations. Every action is
 * then checked and collected before any item or modifier is touched, and changes are applied one
 * group of target statuses at a time. Items go first, then their separate modifiers are restored,
 * and the requested modifiers go last. The screen is refreshed on every success path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iikoTransport.Utils;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Infrastructure.Configuration;
using Brarovo.Front.Api.WebKDS.Infrastructure.Helpers;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Infrastructure.Cache;

namespace Brarovo.Front.Api.WebKDS.Services;

public partial class FrontEventService
{
    /// <summary>
    /// Returns an UndoResponse on every path and does not rethrow. Only the outer catch and the
    /// per-step catches turn exceptions into INTERNAL_ERROR, and each failure result carries the
    /// request's OrderId.
    /// </summary>
    public UndoResponse UndoAction(UndoRequest request)
    {
        // Catches anything not handled by the inner try blocks, such as a failing settings or
        // cache lookup. Changes made before the exception stay applied, and the screen is not
        // refreshed on that path.
        try
        {
            // Диагностика входящего запроса
            PluginContext.Log.Info($"[UNDO] Starting undo action for order {request.OrderId}, screen '{request.ScreenCode}', reason: '{request.Reason}', actions count: {request.Actions?.Count ?? 0}");

            // 1. Найди настройки экрана, с которого пришёл запрос
            var screenSettings = _settingsService.GetCached()?.Screens?.FirstOrDefault(x => x.Code == request.ScreenCode);
            // The screen is matched by exact Code. A null cached settings object or a null Screens
            // list also ends here, because the null-conditional chain yields null.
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

            // Если нет правил статусов заказа, то без действий отменять нечего
            if (!screenSettings.HasOrderStatusPredicates)
            {
                // Without order status predicates, an undo request can only change items or
                // modifiers. An empty or null Actions list therefore means the request has nothing
                // to do. With predicates, the same empty list may still carry an OrderTargetStatus
                // and is allowed through.
                if (request.Actions == null || !request.Actions.Any())
                {
                    PluginContext.Log.Warn($"[UNDO] No actions provided in request for order {request.OrderId} (HasOrderStatusPredicates is false)");
                    return new UndoResponse
                    {
                        OrderId = request.OrderId,
                        Success = false,
                        ErrorMessage = UndoErrorCodes.NULL_REQUEST
                    };
                }
            }

            // 2. Проверяем, что для экрана настроены предикаты блюд
            var mainItemPredicates = screenSettings.MainItemPredicates;
            // Only the presence of at least one item predicate is checked here; the predicates
            // themselves are not used further in this method.
            if (mainItemPredicates == null || !mainItemPredicates.Any())
            {
                PluginContext.Log.Error($"[UNDO] MainItemPredicates not found for screen '{request.ScreenCode}'");
                return new UndoResponse
                {
                    OrderId = request.OrderId,
                    Success = false,
                    ErrorMessage = UndoErrorCodes.INTERNAL_ERROR
                };
            }

            // Ищем заказ в кэше экрана, иначе в iikoFront
            var screen = _screenUpdateService.CachedOrders.TryGetValue(request.ScreenCode, out var s) ? s : null;
            // kitchenOrder is the screen's cached UI model and can be null even when the order
            // exists. The item and modifier lookups below then fall back to the raw order from the
            // front operations.
            var kitchenOrder = screen?.Orders?.FirstOrDefault(x => x.Id == request.OrderId);
            // The cached model's source order takes priority, and the direct lookup by id is used
            // only when the screen has no cached entry for this order.
            var order = kitchenOrder?.SourceKitchenOrder ?? PluginContext.Operations.TryGetKitchenOrderById(request.OrderId);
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

            // From here on, order is not null. Everything below works on this object until it may
            // be replaced by a fresh copy after the item changes.
            PluginContext.Log.Info($"[UNDO] Order found: #{order.Number}, ID: {order.Id}, Items count: {order.Items.Count}");

            // 3. Если на экране есть предикаты по статусу заказа и передан целевой статус,
            //    меняем виртуальный статус заказа для этого экрана
            if (screenSettings.HasOrderStatusPredicates)
            {
                // Without OrderTargetStatus, the virtual status is left as it is and processing
                // continues with the actions.
                if (request.OrderTargetStatus.HasValue)
                {
                    // A failure in status mapping, the virtual status store or the sync returns
                    // INTERNAL_ERROR before any item or modifier is processed.
                    try
                    {
                        // Конвертируем статус заказа из KDS в статус процессинга заказа
                        var targetProcessingStatus = _statusMapper.MapToKitchenOrderProcessingStatus(request.OrderTargetStatus.Value);
                        
                        // Получаем текущий виртуальный статус перед изменением
                        var oldStatus = _virtualStatusService.GetVirtualStatus(order.Id, request.ScreenCode);
                        
                        // oldStatus is read only for this log line. The virtual status is stored
                        // for this screen first, and only then pushed to the front through
                        // SyncManualStatusToIiko.
                        PluginContext.Log.Info($"[UNDO] Changing order #{order.Number} VIRTUAL status from {oldStatus} to {targetProcessingStatus}");
                        
                        // Устанавливаем виртуальный статус для этого экрана
                        _virtualStatusService.SetVirtualStatus(order.Id, request.ScreenCode, targetProcessingStatus);
                        
                        // Синхронизируем статус с iiko
                        _virtualStatusService.SyncManualStatusToIiko(order.Id, order, targetProcessingStatus);
                        
                        PluginContext.Log.Info($"[UNDO] Order #{order.Number} virtual status changed successfully to {targetProcessingStatus}");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"[UNDO] Failed to change order #{order.Number} status: {ex.Message}", ex);
                        return new UndoResponse
                        {
                            OrderId = request.OrderId,
                            Success = false,
                            ErrorMessage = UndoErrorCodes.INTERNAL_ERROR
                        };
                    }
                }
            }

            // 4. Для переданных действий через операцию ChangeKitchenOrderItemsProcessingStatus 
            //    меняем состояние позиций и модификаторов
            if (request.Actions == null || !request.Actions.Any())
            {
                // Reached when the order status was the only thing to undo. For example, a screen
                // with status predicates, OrderTargetStatus set and no actions gets its virtual
                // status changed, a refresh, and Success true. Without OrderTargetStatus, it gets
                // only a refresh and Success true.
                PluginContext.Log.Info($"[UNDO] No items to process for order #{order.Number}, order status change completed");
                
                // Обновляем экран, чтобы изменения отобразились
                _screenUpdateService.UpdateScreen("UndoAction", order.Id, request.ScreenCode);
                
                return new UndoResponse
                {
                    OrderId = request.OrderId,
                    Success = true,
                    ErrorMessage = null
                };
            }

            // Ids of items that could not be resolved or were deleted. Any entry makes the whole
            // request fail with ITEMS_NOT_FOUND after the loop.
            var notFoundItems = new List<Guid>();
            // Ids of modifiers that were missing or deleted, handled the same way as
            // notFoundItems.
            var notFoundModifiers = new List<Guid>();
            // Maps the item model to change onto its target processing status. When the same item
            // object appears in two actions, the later action's status overwrites the earlier one.
            var changesByTargetStatus = new Dictionary<KitchenOrderItem, KitchenOrderItemProcessingStatus>();
            // Maps the modifier model onto its target status, with the same last-action-wins rule
            // for repeated modifier objects.
            var modifiersByTargetStatus = new Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus>();
            // Read once, so every action in this request maps KDS statuses to processing statuses
            // with the same setting.
            var packedStatusOnCookingEnabled = _restaurantCache.PackedStatusOnCookingEnabled;

            // This loop only resolves and validates the actions. No status is changed in the front
            // until every action has been checked.
            foreach (var action in request.Actions)
            {
                PluginContext.Log.Info($"[UNDO] Processing action: ItemId={action.ItemId}, ModifierId={action.ModifierId}, TargetStatus={action.TargetStatus}");
                
                // Обрабатываем модификаторы
                if (action.ModifierId.HasValue && action.ModifierId != Guid.Empty)
                {
                    // A non-empty ModifierId sends the action down the modifier path even if
                    // ItemId is also set. The action never reaches the item path below.
                    var modifierId = action.ModifierId.Value;

                    // Ищем блюдо: сначала по ItemId из запроса, потом по ModifierId, если ItemId не найден/не совпал
                    var item = kitchenOrder?.Items?.FirstOrDefault(x => x.Id == action.ItemId)
                               ?? kitchenOrder?.Items?.FirstOrDefault(x => x.Modifiers?.Any(m => m.Id == modifierId) == true)
                               ?? kitchenOrder?.Items?.FirstOrDefault(x => x.UnfilteredSeparateModifiers?.Any(m => m.Id == modifierId) == true);
                    
                    // Ищем модификатор: сначала в UI-модели блюда, потом в полном заказе
                    var targetModifier = item?.Modifiers?.FirstOrDefault(x => x.Id == modifierId)
                                        ?? item?.UnfilteredSeparateModifiers?.FirstOrDefault(x => x.Id == modifierId);
                    var itemCookingItem = item?.SourceCookingItem;
                    
                    // Если не нашли в UI-модели, ищем в полном заказе
                    var modifierItem = targetModifier?.SourceModifierItem ?? FindKitchenOrderModifier(order, modifierId, out itemCookingItem);
                    // Rejects a modifier missing from both the UI model and the full order, or one
                    // marked deleted in either place. If ItemId points to an item that does not
                    // contain the modifier, the lookup above returns null and falls back to
                    // searching the whole order.
                    if (modifierItem == null || modifierItem.Deleted || targetModifier?.Deleted == true)
                    {
                        PluginContext.Log.Warn($"[UNDO] Modifier {modifierId} not found or deleted in order #{order.Number}");
                        notFoundModifiers.Add(modifierId);
                        continue;
                    }
                    
                    // Проверяем, что целевой статус из действия - не Cancelled
                    if (action.TargetStatus == KDSItemKitchenStatus.Cancelled)
                    {
                        // Cancelled targets are dropped without marking the action as failed.
                        // Existence is checked first, so a Cancelled action for a missing modifier
                        // still counts as not found.
                        PluginContext.Log.Warn($"[UNDO] Cannot undo to Cancelled status for modifier {modifierId}");
                        continue;
                    }
                    
                    // Преобразуем статус в зависимости от packedStatusOnCookingEnabled
                    var targetProcessingStatus = action.TargetStatus.MapKdsItemStatusToProcessingStatus(packedStatusOnCookingEnabled);

                    // Unlike items, modifiers already at the target status are not skipped here
                    // and still go into the change set.
                    PluginContext.Log.Info($"[UNDO] Modifier {modifierId} in order #{order.Number} will be changed: {modifierItem.ProcessingStatus} -> {targetProcessingStatus} (KDSItemKitchenStatus from client: {action.TargetStatus}, packedStatusOnCookingEnabled: {packedStatusOnCookingEnabled})");
                    
                    // A modifier found only in the full order has no UI model, so a minimal one is
                    // built to carry its id, its kitchen and the source object needed by the
                    // change call.
                    if (targetModifier == null)
                    {
                        targetModifier = new KitchenOrderModifier
                        {
                            Id = modifierItem.Id,
                            KitchenId = modifierItem.Kitchen?.Id,
                            SourceModifierItem = modifierItem
                        };
                    }
                    
                    // The action ends here, so the item path below never runs for modifier
                    // actions.
                    modifiersByTargetStatus[targetModifier] = targetProcessingStatus;
                    continue;
                }
                
                // Обрабатываем позиции меню (без модификатора)
                var actionItem = kitchenOrder?.Items?.FirstOrDefault(x => x.Id == action.ItemId);
                // The cached item's source cooking item is preferred, and the raw order's Items
                // list is searched by the same id as a fallback.
                var orderItem = actionItem?.SourceCookingItem ?? order.Items?.FirstOrDefault(i => i.Id == action.ItemId);
                if (orderItem == null)
                {
                    PluginContext.Log.Warn($"[UNDO] Item {action.ItemId} not found in order #{order.Number}");
                    notFoundItems.Add(action.ItemId);
                    continue;
                }

                // Deleted items are reported through the same not-found list, so they also fail
                // the whole request.
                if (orderItem.Deleted)
                {
                    PluginContext.Log.Warn($"[UNDO] Item {action.ItemId} is deleted in order #{order.Number}");
                    notFoundItems.Add(action.ItemId);
                    continue;
                }

                // From here on, the item exists and is not deleted; the next steps can still
                // filter the action out without failing the request.
                PluginContext.Log.Info($"[UNDO] Item found: {action.ItemId}, Kitchen: '{orderItem.Kitchen?.Name ?? "NULL"}', KitchenId: {orderItem.Kitchen?.Id}, Current ProcessingStatus: {orderItem.ProcessingStatus}, IsCookingStarted: {orderItem.IsCookingStarted}");

                // Проверяем, что целевой статус из действия - не Cancelled
                if (action.TargetStatus == KDSItemKitchenStatus.Cancelled)
                {
                    // As with modifiers, a Cancelled target is dropped silently after the
                    // existence checks.
                    PluginContext.Log.Warn($"[UNDO] Cannot undo to Cancelled status for item {action.ItemId}");
                    continue;
                }

                // Преобразуем статус в зависимости от packedStatusOnCookingEnabled
                var targetStatus = action.TargetStatus.MapKdsItemStatusToProcessingStatus(packedStatusOnCookingEnabled);

                // Items already at the mapped target status are left out of the change set, so
                // they add nothing to the group calls below.
                if (orderItem.ProcessingStatus == targetStatus)
                {
                    PluginContext.Log.Info($"[UNDO] Item {action.ItemId} already at target status {targetStatus}, skipping");
                    continue;
                }

                PluginContext.Log.Info($"[UNDO] Item {action.ItemId} in order #{order.Number} will be changed: {orderItem.ProcessingStatus} -> {targetStatus} (KDSItemKitchenStatus from client: {action.TargetStatus}, packedStatusOnCookingEnabled: {packedStatusOnCookingEnabled})");

                // Items known only from the raw order get a minimal model, so they can share the
                // dictionary with cached items.
                if (actionItem == null)
                {
                    actionItem = new KitchenOrderItem
                    {
                        Id = orderItem.Id,
                        SourceCookingItem = orderItem
                    };
                }

                // Only items that need a real change reach this point.
                changesByTargetStatus[actionItem] = targetStatus;
            }

            // Проверяем, что все элементы и модификаторы найдены и не удалены
            if (notFoundItems.Any() || notFoundModifiers.Any())
            {
                // This runs after the whole loop, so every missing id is logged in one line. No
                // item or modifier has been changed yet, but an order virtual status set in step 3
                // stays changed.
                PluginContext.Log.Error($"[UNDO] Items or modifiers not found/deleted in order #{order.Number}. Items: {string.Join(", ", notFoundItems)}; Modifiers: {string.Join(", ", notFoundModifiers)}");
                return new UndoResponse
                {
                    OrderId = request.OrderId,
                    Success = false,
                    ErrorMessage = UndoErrorCodes.ITEMS_NOT_FOUND
                };
            }

            // Проверяем, что после фильтрации осталось что обновлять
            if (!changesByTargetStatus.Any() && !modifiersByTargetStatus.Any())
            {
                // Everything was filtered out, for example all targets were Cancelled or already
                // in place, so the screen is refreshed and success is returned.
                PluginContext.Log.Warn($"[UNDO] No items or modifiers to update for order #{order.Number} after filtering");
                // Reached when every action was filtered out, for example all Cancelled or all
                // items already in place. This is reported as success.
                _screenUpdateService.UpdateScreen("UndoAction", order.Id, request.ScreenCode);
                return new UndoResponse
                {
                    OrderId = request.OrderId,
                    Success = true,
                    ErrorMessage = null
                };
            }

            // Группируем элементы по целевому статусу
            var itemsByStatus = changesByTargetStatus
                .GroupBy(kvp => kvp.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Key).ToList());

            // Группируем модификаторы по целевому статусу
            var modifiersByStatus = modifiersByTargetStatus
                .GroupBy(kvp => kvp.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Key).ToList());

            // Each target status becomes one group and one change call. For example, actions A to
            // Cooking, B to Cooking and C to Ready give the groups Cooking: A, B and Ready: C.
            // That makes two item calls, and the log reports three items in two groups.
            PluginContext.Log.Info($"[UNDO] Grouped {changesByTargetStatus.Count} items and {modifiersByTargetStatus.Count} modifiers into {itemsByStatus.Count + modifiersByStatus.Count} status groups for order #{order.Number}");

            // Обрабатываем блюда
            foreach (var statusGroup in itemsByStatus)
            {
                // Built outside the try so the catch can name the items of the failing group.
                var itemIds = string.Join(", ", statusGroup.Value.Select(x => x.Id));
                try
                {
                    PluginContext.Log.Info($"[UNDO] Applying status change to {statusGroup.Value.Count} items in order #{order.Number}: [{itemIds}] -> {statusGroup.Key}");
                    
                    // Собираем только те блюда, у которых есть исходный элемент.
                    // Важно: не выбрасываем весь батч, если один элемент уже удален.
                    var cookingItems = statusGroup.Value
                        .Select(x => x?.SourceCookingItem)
                        .Where(x => x != null)
                        .ToList();

                    // Null sources are dropped one by one, so one unusable entry does not cancel
                    // the others in the group. A group with no sources left is skipped without an
                    // error.
                    if (!cookingItems.Any())
                    {
                        PluginContext.Log.Warn($"[UNDO] Skipped status change for items [{itemIds}]: no source cooking items");
                        continue;
                    }
                    
                    // The item call gets an empty modifier list; requested modifiers are applied
                    // in their own calls after all item groups.
                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                        order,
                        cookingItems, // cookingItems
                        new List<IKitchenOrderModifierItem>(), // modifierItems - без модификаторов, отдельно
                        statusGroup.Key // targetProcessingStatus
                    );

                    // Возвращаем отдельные модификаторы (IsSeparate) блюд к их прежнему статусу.
                    var separateModifiers = new List<IKitchenOrderModifierItem>();

                    // Collects the separate modifiers of every item in this group, so their status
                    // can be set again after the item change.
                    foreach (var item in statusGroup.Value)
                    {
                        var sourceCookingItem = item.SourceCookingItem;
                        if (sourceCookingItem == null)
                            continue;

                        IReadOnlyList<IKitchenOrderModifierItem>? itemModifiers = null;
                        // A product item keeps its modifiers directly. A compound item's modifiers
                        // come from both components and the common list, and null lists are
                        // treated as empty.
                        if (sourceCookingItem is IKitchenOrderProductItem productItem)
                        {
                            itemModifiers = productItem.Modifiers;
                        }
                        else if (sourceCookingItem is IKitchenOrderCompoundItem compoundItem)
                        {
                            // Для CompoundItem модификаторы могут быть в PrimaryComponent, SecondaryComponent и CommonModifiers
                            var allModifiers = new List<IKitchenOrderModifierItem>();
                            if (compoundItem.PrimaryComponent != null)
                                allModifiers.AddRange(compoundItem.PrimaryComponent.Modifiers ?? new List<IKitchenOrderModifierItem>());
                            if (compoundItem.SecondaryComponent != null)
                                allModifiers.AddRange(compoundItem.SecondaryComponent.Modifiers ?? new List<IKitchenOrderModifierItem>());
                            allModifiers.AddRange(compoundItem.CommonModifiers ?? new List<IKitchenOrderModifierItem>());
                            itemModifiers = allModifiers;
                        }

                        // Item types other than product and compound leave itemModifiers null and
                        // add nothing.
                        if (itemModifiers != null)
                        {
                            // Добавляем только неудалённые отдельные модификаторы.
                            separateModifiers.AddRange(itemModifiers.Where(m => !m.Deleted && m.IsSeparate));
                        }
                    }

                    // Groups the collected modifiers by the ProcessingStatus read from their
                    // objects, so each status value is written back in one call.
                    if (separateModifiers.Any())
                    {
                        var modifiersByTargetStatusGroups = separateModifiers
                            .GroupBy(m => m.ProcessingStatus)
                            .ToList();

                        foreach (var modifierGroup in modifiersByTargetStatusGroups)
                        {
                            var modifiersWithChanges = new List<IKitchenOrderModifierItem>();

                            foreach (var modifier in modifierGroup)
                            {
                                // Если этот модификатор явно указан в запросе, его статус будет установлен
                                // в блоке обработки модификаторов ниже, поэтому возвращать его здесь не нужно.
                                var isAlreadyProcessedModifier = modifiersByTargetStatus.Keys
                                    .Any(m => m.Id == modifier.Id);

                                // A modifier named in the request is left to the modifier step.
                                // Otherwise this step would set one status and the later step
                                // another.
                                if (isAlreadyProcessedModifier)
                                {
                                    PluginContext.Log.Info($"[UNDO] Skipping revert for separated modifier {modifier.Id} - will be handled in modifier update step");
                                    continue;
                                }

                                PluginContext.Log.Info($"[UNDO] Reverting status for separated modifier {modifier.Id} (Kitchen: {modifier.Kitchen?.Name}) back to {modifier.ProcessingStatus}");
                                modifiersWithChanges.Add(modifier);
                            }

                            if (modifiersWithChanges.Any())
                            {
                                // Writes the group's own status key back to these modifiers, with
                                // no cooking items in the call.
                                PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                    order,
                                    new List<IKitchenOrderCookingItem>(), // cookingItems
                                    modifiersWithChanges, // modifierItems
                                    modifierGroup.Key // targetProcessingStatus
                                );
                            }
                        }
                    }
                    
                    PluginContext.Log.Info($"[UNDO] Successfully changed status for items [{itemIds}] to {statusGroup.Key} in order #{order.Number}");
                }
                catch (Exception ex)
                {
                    // Item groups applied before the failing one stay changed. The method returns
                    // without refreshing the screen and without applying any modifier group.
                    PluginContext.Log.Error($"[UNDO] FAILED to change status for items [{itemIds}] to {statusGroup.Key} in order #{order.Number}: {ex.Message}", ex);
                    return new UndoResponse
                    {
                        OrderId = request.OrderId,
                        Success = false,
                        ErrorMessage = UndoErrorCodes.INTERNAL_ERROR
                    };
                }
            }

            // Перезагружаем заказ, если были обработаны и блюда, и модификаторы, чтобы получить свежие ссылки на модификаторы
            if (itemsByStatus.Any() && modifiersByStatus.Any())
            {
                // The fresh copy is fetched only when both items and modifiers changed, because
                // the modifier objects may refer to the order as it was before the item calls.
                PluginContext.Log.Info($"[UNDO] Re-fetching kitchen order {order.Id} after item changes to ensure fresh modifier references");
                // If the lookup returns null, the old order and modifier references are kept and
                // the modifier step goes on with them.
                var freshOrder = PluginContext.Operations.TryGetKitchenOrderById(order.Id);
                if (freshOrder != null)
                {
                    // order is replaced here, so the modifier calls and the final refresh use the
                    // fresh copy.
                    order = freshOrder;
                    // Обновляем ссылки на модификаторы в modifiersByStatus из свежего заказа
                    foreach (var modifierGroup in modifiersByStatus)
                    {
                        foreach (var modifier in modifierGroup.Value)
                        {
                            // Searches the fresh order by id. A modifier no longer found keeps its
                            // old source reference.
                            var freshModifier = FindKitchenOrderModifier(order, modifier.Id, out _);
                            if (freshModifier != null)
                            {
                                // This sets the source on the modifier model itself, which may be
                                // the object held in the screen cache.
                                modifier.SourceModifierItem = freshModifier;
                                PluginContext.Log.Info($"[UNDO] Updated modifier {modifier.Id} reference from fresh kitchen order");
                            }
                        }
                    }
                }
            }

            // Обрабатываем модификаторы
            foreach (var statusGroup in modifiersByStatus)
            {
                // Built outside the try so the catch can name the modifiers of the failing group.
                var modifierIds = string.Join(", ", statusGroup.Value.Select(x => x.Id));
                try
                {
                    PluginContext.Log.Info($"[UNDO] Applying status change to {statusGroup.Value.Count} modifiers in order #{order.Number}: [{modifierIds}] -> {statusGroup.Key}");
                    
                    // Берём исходные модификаторы заказа, пропуская отсутствующие
                    var sourceModifiers = statusGroup.Value
                        .Select(x => x?.SourceModifierItem)
                        .Where(x => x != null)
                        .ToList();

                    // A group whose entries all lack a source object is skipped with a warning and
                    // does not fail the request.
                    if (!sourceModifiers.Any())
                    {
                        PluginContext.Log.Warn($"[UNDO] Skipped status change for modifiers [{modifierIds}]: no source modifier items");
                        continue;
                    }
                    
                    // One call per target status, with an empty cooking-item list so only the
                    // listed modifiers change.
                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                        order,
                        new List<IKitchenOrderCookingItem>(), // cookingItems - пустой для модификаторов
                        sourceModifiers, // modifierItems
                        statusGroup.Key // targetProcessingStatus
                    );
                    
                    PluginContext.Log.Info($"[UNDO] Successfully changed status for modifiers [{modifierIds}] to {statusGroup.Key} in order #{order.Number}");
                }
                catch (Exception ex)
                {
                    // Item changes and earlier modifier groups stay applied when a later modifier
                    // group fails, and the screen is not refreshed.
                    PluginContext.Log.Error($"[UNDO] FAILED to change status for modifiers [{modifierIds}] to {statusGroup.Key} in order #{order.Number}: {ex.Message}", ex);
                    return new UndoResponse
                    {
                        OrderId = request.OrderId,
                        Success = false,
                        ErrorMessage = UndoErrorCodes.INTERNAL_ERROR
                    };
                }
            }

            // Обновляем экран после успешных изменений
            _screenUpdateService.UpdateScreen("UndoAction", order.Id, request.ScreenCode);
            
            // The counts are the sizes of the change sets, which include entries skipped later for
            // lacking a source object.
            PluginContext.Log.Info($"[UNDO] Undo action completed successfully for order #{order.Number} (ID: {request.OrderId}), updated {changesByTargetStatus.Count} items and {modifiersByTargetStatus.Count} modifiers");
            return new UndoResponse
            {
                OrderId = request.OrderId,
                Success = true,
                ErrorMessage = null
            };
        }
        catch (Exception ex)
        {
            // Logs the full exception with the order id from the request, since the order object
            // may not have been found at this point.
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
