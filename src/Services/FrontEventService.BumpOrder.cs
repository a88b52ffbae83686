/*
 * Bumps a kitchen order from a KDS screen along one of several paths: multi-workshop handling,
 * dismissal of a cancelled order, an independent per-screen virtual-status mode, or item-level
 * bumping driven by the screen's main item predicates. BumpOrder resolves the order from the
 * screen cache first and falls back to a lookup through PluginContext.Operations.
 * BumpOrderIndependent moves the screen's virtual status forward and bumps items. It then
 * propagates the status to other screens and syncs it through the virtual status service,
 * collecting every side effect in an undo record that is always registered. UndoBumpSideEffects
 * takes such a record and reverses those side effects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKDS.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reactive.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public partial class FrontEventService
    {
        /// <summary>
        /// Entry point for a bump from a screen. Permission and multi-workshop exceptions reach the
        /// caller; any other failure is logged and swallowed.
        /// </summary>
        public void BumpOrder(Guid orderId, string screenCode, ICredentials credentials = null, Guid? operationId = null)
        {
            try
            {
                // The multi-workshop path runs first. When it reports that it handled the bump,
                // none of the single-screen logic below runs.
                if (TryMultiWorkshopBump(orderId, screenCode, "order", null, null, operationId, credentials))
                {
                    return;
                }

                WebKDSScreen? webKDSScreen;
                // TryGetValue leaves webKDSScreen null when the screen code is not cached, so
                // cachedOrder is null as well and the fallback lookup is used.
                _screenUpdateService.CachedOrders.TryGetValue(screenCode, out webKDSScreen);
                var cachedOrder = webKDSScreen?.Orders?.FirstOrDefault(x => x.Id == orderId);

                // The cached order's source object is preferred. The lookup by id is used only
                // when the order is absent from this screen's cache.
                var kitchenOrder = cachedOrder?.SourceKitchenOrder
                                   ?? PluginContext.Operations.TryGetKitchenOrderById(orderId);

                PluginContext.Log.Info($"Bump order {cachedOrder?.Number ?? kitchenOrder?.Number} from screen {screenCode}");

                // An unknown order ends the bump with a warning and no screen refresh; no
                // exception is thrown.
                if (kitchenOrder == null)
                {
                    PluginContext.Log.Warn($"bump: kitchenOrder is not found {orderId}");
                    return;
                }

                // Удаление блюда с бампом
                if (cachedOrder?.KitchenStatus == KDSOrderKitchenStatus.Cancelled)
                {
                    PluginContext.Log.Info($"Deleted OK {cachedOrder.Number}");

                    // A cancelled order is only dismissed: the dismissal and a bump record are
                    // saved, and no item statuses change.
                    SaveDeletedItemsDismissal(cachedOrder, screenCode);

                    _orderBumpStorage.AddData(new BumpOrderRecord
                    {
                        OrderId = orderId,
                        ScreenCode = screenCode,
                        DateTime = DateTime.Now
                    });
                    _screenUpdateService.UpdateScreen("BumpOrder", kitchenOrder.Id, screenCode);
                    return;
                }

                // Settings are matched by screen code. If no screen matches, the first configured
                // screen is used, so an unknown code still gets some predicates when any screen
                // exists.
                var screenSettings = _settingsService.GetCached()?.Screens?.FirstOrDefault(x => x.Code == screenCode)
                                     ?? _settingsService.GetCached()?.Screens?.FirstOrDefault();

                // The comparison with true also covers null settings. With no settings, the
                // item-predicate path below is taken and logs that the predicates are empty.
                if (screenSettings?.HasOrderStatusPredicates == true)
                {
                    BumpOrderIndependent(kitchenOrder, cachedOrder, screenSettings, screenCode, credentials);
                    return;
                }

                // Without a cached order, a temporary order is built from the live order's
                // non-deleted items. If none remain, the method returns without refreshing the
                // screen.
                if (cachedOrder == null)
                {
                    PluginContext.Log.Warn($"BumpOrder: cachedOrder is null for {kitchenOrder.Number} ({orderId}) on screen {screenCode}. Building temporary items from kitchenOrder.");
                    var tempItems = BuildTemporaryItemsFromKitchenOrder(kitchenOrder);
                    if (tempItems.Length == 0)
                    {
                        PluginContext.Log.Warn($"BumpOrder: no non-deleted items in kitchenOrder {kitchenOrder.Number}, cannot bump.");
                        return;
                    }

                    cachedOrder = new KitchenOrder
                    {
                        Id = orderId,
                        Number = kitchenOrder.Number,
                        Items = tempItems,
                        SourceKitchenOrder = kitchenOrder
                    };
                }

                var mainItemPredicates = screenSettings?.MainItemPredicates;
                if (mainItemPredicates != null)
                {
                    try
                    {
                        // Updating is raised before items are collected. The finally block
                        // refreshes the screen even when the bump throws, but only if Updating is
                        // still set at that point.
                        screenSettings.Updating = true;
                        var (itemsToBump, modifiersToBump) = CollectItemsAndModifiersForBump(cachedOrder.Items, mainItemPredicates);

                        ExecuteItemsAndModifiersBump(kitchenOrder, itemsToBump, modifiersToBump, credentials);
                    }
                    finally
                    {
                        if (screenSettings.Updating)
                        {
                            screenSettings.Updating = false;
                            PluginContext.Log.Info("Sending notification UpdateCustomerScreenOrder");
                            _screenUpdateService.UpdateScreen("BumpOrder", kitchenOrder.Id, screenCode);
                        }
                    }
                }
                else
                {
                    // With no main item predicates, nothing is bumped and the screen is not
                    // refreshed.
                    PluginContext.Log.Warn($"mainItemPredicates is empty");
                }

                PluginContext.Log.Info($"Bump order finished");
            }
            catch (Exception e)
            {
                // These two exception types are rethrown so the caller can report them. All others
                // end here with only a log entry.
                if (e is PermissionDeniedException || e is MultiWorkshopException)
                {
                    throw;
                }

                PluginContext.Log.Error($"Error while bumping order", e);
            }
        }

        /// <summary>
        /// Bump заказа в независимом режиме (HasOrderStatusPredicates == true).
        /// 1. Получаем текущий ВИРТУАЛЬНЫЙ статус заказа для текущего экрана
        ///    (НЕ статус блюда в iiko!)
        /// 2. Находим правило перехода (OrderStatusPredicate) для текущего статуса
        /// 3. Получаем целевой статус из правила (BumpToStatus)
        /// 4. Сохраняем новый виртуальный статус для заказа на ЭТОМ экране
        /// 5. Бампаем блюда и модификаторы по MainItemPredicates
        /// 6. Распространяем статус на другие экраны и синхронизируем его с iiko
        /// 7. Отправляем обновление на данный экран и на изменённые экраны
        /// </summary>
        private void BumpOrderIndependent(IKitchenOrder kitchenOrder, KitchenOrder cachedOrder, KdsScreenDto screenSettings, string screenCode, ICredentials credentials = null)
        {
            // The record is created before any work. The finally block registers it even after an
            // early return, so an empty record can be registered for this order and screen.
            OrderBumpUndoRecord? undoRecord = new OrderBumpUndoRecord();
            try
            {
                var virtualStatusBefore = _virtualStatusService.GetVirtualStatus(kitchenOrder.Id, screenCode);
                // Without a virtual status for this order on this screen, nothing changes.
                if (virtualStatusBefore == null)
                {
                    PluginContext.Log.Warn($"BumpOrderIndependent: No virtual status found for order {kitchenOrder.Number}, screen {screenCode}");
                    return;
                }

                KitchenOrderProcessingStatus kitchenOrderProcessingStatusBefore = virtualStatusBefore.Value;

                // The first predicate whose ShowStatus matches the current virtual status wins, so
                // the order of OrderStatusPredicates decides which transition applies.
                var matchingPredicate = screenSettings.OrderStatusPredicates?.FirstOrDefault(p =>
                    _statusMapper.MatchesOrderProcessingStatus(p.ShowStatus, kitchenOrderProcessingStatusBefore));
                if (matchingPredicate == null)
                {
                    PluginContext.Log.Warn($"BumpOrderIndependent: No predicate found for virtual status {kitchenOrderProcessingStatusBefore}, order {kitchenOrder.Number}");
                    return;
                }

                if (matchingPredicate.BumpToStatus == null)
                {
                    PluginContext.Log.Warn($"BumpOrderIndependent: BumpToStatus is null for virtual status {kitchenOrderProcessingStatusBefore}, order {kitchenOrder.Number}");
                    return;
                }

                // The predicate's target status is mapped into the order processing status space
                // before it is stored as the new virtual status.
                KitchenOrderProcessingStatus newVirtualStatus = _statusMapper.MapToKitchenOrderProcessingStatus(matchingPredicate.BumpToStatus.Value);

                PluginContext.Log.Info($"BumpOrderIndependent: Changing order {kitchenOrder.Number} VIRTUAL status from {kitchenOrderProcessingStatusBefore} to {newVirtualStatus} (screen {screenCode})");

                // Устанавливаем НОВЫЙ ВИРТУАЛЬНЫЙ статус
                _virtualStatusService.SetVirtualStatus(kitchenOrder.Id, screenCode, newVirtualStatus);

                PluginContext.Log.Info($"BumpOrderIndependent: Order {kitchenOrder.Number} virtual status changed to {newVirtualStatus}");

                var mainItemPredicates = screenSettings.MainItemPredicates;
                if (mainItemPredicates != null && mainItemPredicates.Any())
                {
                    // Cached items are used when available. Otherwise the same non-deleted
                    // temporary items as in BumpOrder are built.
                    KitchenOrderItem[] items = cachedOrder?.Items ?? BuildTemporaryItemsFromKitchenOrder(kitchenOrder);
                    var (itemsToBump, modifiersToBump) = CollectItemsAndModifiersForBump(items, mainItemPredicates);
                    if (itemsToBump.Any() || modifiersToBump.Any())
                    {
                        // Only item changes with a known id and a known previous status are
                        // recorded for undo. The records are captured before the bump runs, so
                        // FromStatus holds the pre-bump status.
                        undoRecord?.Items.AddRange(BuildAutoBumpChanges(
                            itemsToBump.Select(x => (
                                Id: x.Key?.Id,
                                FromStatus: x.Key?.SourceCookingItem?.ProcessingStatus,
                                ToStatus: x.Value))));
                        undoRecord?.Modifiers.AddRange(BuildAutoBumpChanges(
                            modifiersToBump.Select(x => (
                                Id: x.Key?.Id,
                                FromStatus: x.Key?.SourceModifierItem?.ProcessingStatus,
                                ToStatus: x.Value))));
                        ExecuteItemsAndModifiersBump(kitchenOrder, itemsToBump, modifiersToBump, credentials);
                    }
                }

                // The undo record is passed into propagation and the sync call, so those calls can
                // record what they change for a later undo.
                var screenSettingsList = _settingsService.GetCached()?.Screens;
                var changedScreenCodes = _virtualStatusService.PropagateStatusToOtherScreens(
                    kitchenOrder.Id,
                    screenCode,
                    newVirtualStatus,
                    screenSettingsList,
                    undoRecord);

                _virtualStatusService.SyncManualStatusToIiko(
                    kitchenOrder.Id,
                    kitchenOrder,
                    newVirtualStatus,
                    credentials,
                    undoRecord);

                // This screen is refreshed first, then each screen whose status changed during
                // propagation.
                _screenUpdateService.UpdateScreen("BumpOrderIndependent", kitchenOrder.Id, screenCode);
                foreach (var changedScreenCode in changedScreenCodes)
                {
                    _screenUpdateService.UpdateScreen("BumpOrderIndependent", kitchenOrder.Id, changedScreenCode);
                }

                // TrySyncToIiko runs after all screens are refreshed. Any exception it throws goes
                // to the catch below.
                _virtualStatusService.TrySyncToIiko(kitchenOrder.Id, screenCode, screenSettings, kitchenOrder, credentials, screenSettingsList);
            }
            catch (Exception ex)
            {
                // Permission errors go back to BumpOrder so the caller can report them, after this
                // screen is refreshed. Any other exception is logged and swallowed here.
                if (ex is PermissionDeniedException)
                {
                    // The current screen is refreshed before the permission error is rethrown, so
                    // the screen is updated even though the bump failed.
                    _screenUpdateService.UpdateScreen("BumpOrderIndependent", kitchenOrder.Id, screenCode);
                    throw;
                }

                PluginContext.Log.Error($"BumpOrderIndependent: Error changing order {kitchenOrder.Number} status: {ex.Message}", ex);
            }
            finally
            {
                // Registration happens on every exit path, including rethrown permission errors,
                // so a partial bump can still be undone.
                _orderBumpUndo.Register(kitchenOrder.Id, screenCode, undoRecord);
            }
        }

        /// <summary>Строит минимальный набор KitchenOrderItem из IKitchenOrder, когда cachedOrder недоступен.</summary>
        private static KitchenOrderItem[] BuildTemporaryItemsFromKitchenOrder(IKitchenOrder kitchenOrder)
        {
            // Null and deleted items are skipped, and a null Items collection gives an empty
            // array. Example: items [A, deleted B, null] give one KitchenOrderItem that wraps A.
            return kitchenOrder.Items?
                .Where(i => i != null && !i.Deleted)
                .Select(i => new KitchenOrderItem { Id = i.Id, SourceCookingItem = i })
                .ToArray() ?? Array.Empty<KitchenOrderItem>();
        }

        /// <summary>
        /// Lazily turns bump tuples into undo entries, dropping any tuple whose Id or FromStatus is
        /// missing. Example: (id1, Cooking, Ready) and (null, Cooking, Ready) yield one entry, for
        /// id1.
        /// </summary>
        private static IEnumerable<AutoBumpChange> BuildAutoBumpChanges(
            IEnumerable<(Guid? Id, KitchenOrderItemProcessingStatus? FromStatus, KitchenOrderItemProcessingStatus ToStatus)> changes)
        {
            foreach (var change in changes)
            {
                if (change.Id.HasValue && change.FromStatus.HasValue)
                {
                    yield return new AutoBumpChange
                    {
                        Id = change.Id.Value,
                        FromStatus = change.FromStatus.Value,
                        ToStatus = change.ToStatus,
                    };
                }
            }
        }

        /// <summary>
        /// Reverses what a bump recorded: propagated screen statuses first, then the manual status,
        /// then auto-bumped items. It returns the screen codes whose status was restored, so the
        /// caller can refresh them.
        /// </summary>
        private IReadOnlyList<string> UndoBumpSideEffects(
            OrderBumpUndoRecord? bumpUndoRecord,
            IKitchenOrder kitchenOrder,
            ICredentials credentials,
            ICollection<Guid> clientHandledIds = null)
        {
            // A null record means nothing was recorded. An empty list is returned and nothing is
            // restored.
            if (bumpUndoRecord == null)
            {
                PluginContext.Log.Info($"[UNDO] No bump side effects to undo for order #{kitchenOrder.Number}");
                return Array.Empty<string>();
            }

            var changedScreenCodes = _virtualStatusService.RestorePropagatedStatuses(
                kitchenOrder.Id,
                bumpUndoRecord.PropagatedStatuses);

            _virtualStatusService.RestoreManualStatusToIiko(
                kitchenOrder.Id,
                kitchenOrder,
                bumpUndoRecord,
                credentials);

            // clientHandledIds is passed on unchanged to the item revert step.
            RevertAutoBumpedItems(bumpUndoRecord, kitchenOrder, credentials, clientHandledIds);
            return changedScreenCodes;
        }
    }
}
