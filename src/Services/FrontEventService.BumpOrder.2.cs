/*
 * Handles a bump pressed on a kitchen display screen. BumpOrder finds the order in the screen's
 * cached list, or else looks it up by id. A cancelled cached order is only recorded as bumped, and
 * its screen is refreshed. Screens with order-status predicates go to BumpOrderIndependent, which
 * moves a per-screen virtual status forward, spreads it to other screens, runs the sync calls and
 * refreshes each affected screen. Other screens use main-item predicates:
 * CollectItemsAndModifiersForBump maps each item and separate modifier, by kitchen and displayed
 * status, to a target status, and ExecuteItemsAndModifiersBump applies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Storage;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.WebKDS.Services;

/// <summary>
/// Processes Brarovo.Front.Api events (order bumping, status changes)
/// and triggers screen updates via ScreenUpdateService.
/// </summary>
public partial class FrontEventService
{
    /// <summary>
    /// Moves a parent cooking item from Idle to Processing1 only when cooking has not started. A
    /// null item, an item already cooking or any non-Idle status just logs and returns. modifierId
    /// is used only in log text. An exception from the status change is logged as a warning and
    /// swallowed, so the caller carries on either way.
    /// </summary>
    private static void StartParentCookingIfNeeded(
        IKitchenOrder kitchenOrder,
        IKitchenOrderCookingItem parentCookingItem,
        Guid modifierId)
    {
        if (parentCookingItem == null)
        {
            PluginContext.Log.Warn($"StartParentCookingIfNeeded: parentCookingItem is null for modifier {modifierId}");
            return;
        }

        if (parentCookingItem.IsCookingStarted)
        {
            PluginContext.Log.Info($"StartParentCookingIfNeeded: Parent item {parentCookingItem.Id} already cooking, skip");
            return;
        }

        if (parentCookingItem.ProcessingStatus != KitchenOrderItemProcessingStatus.Idle)
        {
            PluginContext.Log.Info($"StartParentCookingIfNeeded: Parent item {parentCookingItem.Id} status is {parentCookingItem.ProcessingStatus}, skip");
            return;
        }

        try
        {
            PluginContext.Log.Info($"StartParentCookingIfNeeded: Starting cooking for parent item {parentCookingItem.Id} " +
                $"(Course: {parentCookingItem.Course}, Kitchen: {parentCookingItem.Kitchen?.Name})");

            // The modifier list is empty, so only the parent item's status is changed.
            PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                kitchenOrder,
                new List<IKitchenOrderCookingItem> { parentCookingItem },
                new List<IKitchenOrderModifierItem>(),
                KitchenOrderItemProcessingStatus.Processing1
            );

            PluginContext.Log.Info($"StartParentCookingIfNeeded: Parent item {parentCookingItem.Id} cooking started successfully");
        }
        catch (Exception ex)
        {
            PluginContext.Log.Warn($"StartParentCookingIfNeeded: Failed to start cooking for parent item {parentCookingItem.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds target statuses to the caller's shared dictionary for this item's separate modifiers
    /// that have a source modifier item. Each modifier is matched on its own KitchenId and on its
    /// processing status mapped to a displayed status. The first matching predicate wins, so
    /// predicate order matters. A match without BumpToStatus leaves the modifier out of the
    /// dictionary.
    /// </summary>
    private static void CollectSeparateModifiersForBump(
        KitchenOrderItem item,
        List<MainItemPredicate> predicates,
        Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus> modifiersToUpdate)
    {
        if (item?.Modifiers == null || predicates == null)
            return;

        foreach (var modifier in item.Modifiers)
        {
            if (modifier?.IsSeparate != true || modifier.SourceModifierItem == null)
                continue;

            // A modifier already collected keeps its first recorded target instead of being
            // overwritten.
            if (modifiersToUpdate.ContainsKey(modifier))
                continue;

            var modifierStatus = modifier.SourceModifierItem.ProcessingStatus;
            var modifierKdsStatus = modifierStatus.MapToWebKitchenStatus();

            var predicate = predicates.FirstOrDefault(x =>
                x.ProductionPlace == modifier.KitchenId &&
                x.ShowStatus == modifierKdsStatus);

            if (predicate == null)
                continue;

            if (predicate.BumpToStatus.HasValue)
            {
                // The predicate's target is a displayed status, so it is mapped back to a
                // processing status before it is stored.
                var newModifierStatus = predicate.BumpToStatus.Value.MapToProcessingStatus();
                modifiersToUpdate[modifier] = newModifierStatus;
                PluginContext.Log.Info(
                    $"CollectSeparateModifiersForBump: modifier {modifier.Id} from {modifierStatus}({modifierKdsStatus}) to {newModifierStatus}({predicate.BumpToStatus})");
            }
        }
    }

    /// <summary>
    /// Applies bump status transition (predicate-based) to an independent modifier's SourceModifierItem.
    /// Skips if no predicate matches (no bump needed for this status on this screen).
    /// </summary>
    private static void BumpSeparateModifierByPredicate(
        IKitchenOrder kitchenOrder,
        KitchenOrderModifier modifier,
        List<MainItemPredicate> predicates)
    {
        // A modifier without a source item, or a null predicate list, leaves the modifier
        // untouched.
        if (modifier?.SourceModifierItem == null || predicates == null)
            return;

        var currentStatus = modifier.SourceModifierItem.ProcessingStatus;
        var modifierKdsStatus = currentStatus.MapToWebKitchenStatus();

        var predicate = predicates.FirstOrDefault(x =>
            x.ProductionPlace == modifier.KitchenId &&
            x.ShowStatus == modifierKdsStatus);

        // A matching predicate with no BumpToStatus means this status is final on this screen, so
        // nothing happens.
        if (predicate?.BumpToStatus == null)
            return; // No predicate or no bump target = no bump needed

        var newStatus = predicate.BumpToStatus.Value.MapToProcessingStatus();
        try
        {
            PluginContext.Log.Info(
                $"BumpSeparateModifierByPredicate: modifier {modifier.Id} from {currentStatus}({modifierKdsStatus}) to {newStatus}({predicate.BumpToStatus})");

            // The cooking-item list is empty, so only this modifier's source item changes status.
            // A failure is logged as a warning and not rethrown.
            PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                kitchenOrder,
                new List<IKitchenOrderCookingItem>(),
                new List<IKitchenOrderModifierItem> { modifier.SourceModifierItem },
                newStatus);
        }
        catch (Exception ex)
        {
            PluginContext.Log.Warn($"BumpSeparateModifierByPredicate: Failed to bump modifier {modifier.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Every exception in the bump is caught and logged at the end, so a failed bump never reaches
    /// the caller.
    /// </summary>
    public void BumpOrder(Guid orderId, string screenCode)
    {
        try
        {
            // If the screen code is not cached, screenOrders stays null and cachedOrder becomes
            // null. The order is then taken from TryGetKitchenOrderById.
            _screenUpdateService.CachedOrders.TryGetValue(screenCode, out var screenOrders);

            KitchenOrder? cachedOrder = screenOrders?.Orders?.FirstOrDefault(x => x.Id == orderId);

            IKitchenOrder? kitchenOrder = cachedOrder?.SourceKitchenOrder 
                ?? PluginContext.Operations.TryGetKitchenOrderById(orderId);

            PluginContext.Log.Info($"Bump order {cachedOrder?.Number ?? kitchenOrder?.Number} from screen {screenCode}");

            if (kitchenOrder == null)
            {
                PluginContext.Log.Warn($"bump: kitchenOrder is not found {orderId}");
                return;
            }

            // Handle cancelled orders - acknowledge without status change
            if (cachedOrder != null && cachedOrder.KitchenStatus == KDSOrderKitchenStatus.Cancelled)
            {
                PluginContext.Log.Info($"Deleted OK {cachedOrder.Number}");
                // The bump record uses local time and the order is left unchanged. It is only
                // acknowledged for this screen.
                _orderBumpStorage.AddData(new BumpOrderRecord()
                {
                    OrderId = orderId,
                    ScreenCode = screenCode,
                    DateTime = DateTime.Now
                });
                _screenUpdateService.UpdateScreen("BumpOrder", kitchenOrder.Id, screenCode);
                return;
            }

            // Lookup screen settings
            var screenSettings = _settingsService.GetCached()?.Screens?.FirstOrDefault(x => x.Code == screenCode)
                ?? _settingsService.GetCached()?.Screens?.FirstOrDefault();

            // Check if screen uses independent order status predicates (T018)
            if (screenSettings?.HasOrderStatusPredicates == true)
            {
                // The independent path reads the virtual status per screen, so it works even when
                // cachedOrder is null.
                BumpOrderIndependent(kitchenOrder, cachedOrder, screenSettings, screenCode);
                return;
            }

            // Fallback to predicate-based item bump
            if (cachedOrder == null)
            {
                // The item path walks cachedOrder.Items, so without a cached order there is
                // nothing to bump.
                PluginContext.Log.Warn($"BumpOrder: cachedOrder is null for {orderId} on screen {screenCode}. Cannot bump items without cache.");
                return;
            }

            // screenSettings may be the first configured screen when no screen matches screenCode.
            var predicates = screenSettings?.MainItemPredicates;
            if (predicates != null)
            {
                try
                {
                    // Updating stays true unless the batch turns out to be simple. The finally
                    // block then clears it and sends one explicit screen refresh.
                    screenSettings.Updating = true;

                    var (itemstatusUpdates, modifiersStatusUpdates) = CollectItemsAndModifiersForBump(cachedOrder.Items, predicates);

                    // Groups the item updates by target status and uses only the group count. For
                    // example, two items both bumped to the same status with no modifier updates
                    // give a count of 1. An empty update set gives 0, which still leads to a
                    // refresh.
                    var isOnlyOneStatus = itemstatusUpdates.GroupBy(kvp => kvp.Value).ToDictionary(g => g.Key, g => g.Select((KeyValuePair<KitchenOrderItem, KitchenOrderItemProcessingStatus> x) => x.Key).ToList()).Count == 1
                        && !modifiersStatusUpdates.Any();
                    if (isOnlyOneStatus)
                    {
                        // For a single-status batch with no modifiers, the explicit refresh in
                        // finally is skipped.
                        screenSettings.Updating = false;
                    }

                    ExecuteItemsAndModifiersBump(kitchenOrder, itemstatusUpdates, modifiersStatusUpdates);
                }
                finally
                {
                    // This runs even when ExecuteItemsAndModifiersBump throws, so a mixed batch
                    // still refreshes the screen before the outer catch logs the error.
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
                // Without main-item predicates nothing is bumped, but the method still logs that
                // it finished.
                PluginContext.Log.Warn("mainItemPredicates is empty");
            }

            PluginContext.Log.Info("Bump order finished");
        }
        catch (Exception ex)
        {
            PluginContext.Log.Error("Error while bumping order", ex);
        }
    }

    /// <summary>
    /// Independent order bump using OrderStatusPredicates.
    /// Changes VIRTUAL KDS status only. Does NOT call ChangeKitchenOrderStatus.
    /// Syncs to iiko on kitchen side (if configured).
    /// </summary>
    private void BumpOrderIndependent(
        IKitchenOrder kitchenOrder,
        KitchenOrder? cachedOrder,
        KdsScreenDto screenSettings,
        string screenCode)
    {
        try
        {
            // Get current VIRTUAL KDS status (not iiko status!)
            var virtualStatus = _virtualStatusService.GetVirtualStatus(kitchenOrder.Id, screenCode);
            // Without a stored virtual status for this order and screen there is no starting point
            // for a transition, so the bump is dropped.
            if (virtualStatus == null)
            {
                PluginContext.Log.Warn(
                    $"BumpOrderIndependent: No virtual status found for order {kitchenOrder.Number}, screen {screenCode}");
                return;
            }

            // This is safe to unwrap because the null case returned above.
            var currentStatus = virtualStatus.Value;

            // Find predicate matching current virtual status
            var predicate = screenSettings.OrderStatusPredicates?.FirstOrDefault(p =>
                _statusMapper.MatchesOrderProcessingStatus(p.ShowStatus, currentStatus));

            // The first order predicate whose ShowStatus the mapper considers equal to the current
            // virtual status decides the transition.
            if (predicate == null)
            {
                PluginContext.Log.Warn(
                    $"BumpOrderIndependent: No predicate found for virtual status {currentStatus}, order {kitchenOrder.Number}");
                return;
            }

            if (!predicate.BumpToStatus.HasValue)
            {
                PluginContext.Log.Warn(
                    $"BumpOrderIndependent: BumpToStatus is null for virtual status {currentStatus}, order {kitchenOrder.Number}");
                return;
            }

            // The target displayed status is turned into the processing status that is stored as
            // the new virtual status.
            var newStatus = _statusMapper.MapToKitchenOrderProcessingStatus(predicate.BumpToStatus.Value);

            PluginContext.Log.Info(
                $"BumpOrderIndependent: Changing order {kitchenOrder.Number} VIRTUAL status from {currentStatus} to {newStatus} (screen {screenCode})");

            // Set VIRTUAL KDS status (does NOT call ChangeKitchenOrderStatus)
            _virtualStatusService.SetVirtualStatus(kitchenOrder.Id, screenCode, newStatus);
            PluginContext.Log.Info(
                $"BumpOrderIndependent: Order {kitchenOrder.Number} virtual status changed to {newStatus}");

            // Get all screens for linked group propagation
            var allScreens = _settingsService.GetCached()?.Screens;
            // Returns the codes of the other screens that took the new status. Each one is
            // refreshed in the loop below after the originating screen.
            var updatedScreens = _virtualStatusService.PropagateStatusToOtherScreens(
                kitchenOrder.Id, screenCode, newStatus, allScreens);

            // Sync manual virtual status to iiko
            _virtualStatusService.SyncManualStatusToIiko(
                kitchenOrder.Id, kitchenOrder, newStatus);

            // Update all affected screens
            _screenUpdateService.UpdateScreen("BumpOrderIndependent", kitchenOrder.Id, screenCode);
            // The order matters: the new status is stored and spread, the manual sync runs, the
            // screens refresh, and the sync with the kitchen side comes last with isAutomatic
            // false.
            foreach (var updatedScreen in updatedScreens)
            {
                _screenUpdateService.UpdateScreen("BumpOrderIndependent", kitchenOrder.Id, updatedScreen);
            }

            // Sync to iiko kitchen (bump button = manual trigger)
            _virtualStatusService.TrySyncToIiko(
                kitchenOrder.Id, screenCode, screenSettings, kitchenOrder, isAutomatic: false);
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown. If a later step fails, the virtual status set
            // earlier stays changed while the remaining propagation, refresh or sync steps are
            // skipped.
            PluginContext.Log.Error(
                $"BumpOrderIndependent: Error changing order {kitchenOrder.Number} status: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Builds two maps from the cached items: item to target status, and modifier to target status.
    /// Nothing is applied here. Each item is matched on its kitchen id and displayed status, and
    /// the first matching predicate wins.
    /// </summary>
    private (Dictionary<KitchenOrderItem, KitchenOrderItemProcessingStatus>, Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus>) CollectItemsAndModifiersForBump(
        IEnumerable<KitchenOrderItem> items,
        List<MainItemPredicate> predicates)
    {
        var itemsToUpdate = new Dictionary<KitchenOrderItem, KitchenOrderItemProcessingStatus>();
        var modifiersToUpdate = new Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus>();

        foreach (var item in items)
        {
            var sourceItem = item?.SourceCookingItem;
            // Null or deleted items are skipped with a warning and get no status change.
            if (item == null || item.Deleted)
            {
                PluginContext.Log.Warn($"skip bump {item?.Deleted} {sourceItem?.ProcessingStatus}");
                continue;
            }

            var itemStatus = sourceItem.ProcessingStatus;
            // The displayed status of an item also depends on whether cooking has started.
            // Separate modifiers are mapped from their processing status alone.
            var kdsOrderKitchenStatus = itemStatus.MapToWebKitchenStatus(sourceItem.IsCookingStarted);

            // Prefer KitchenId-filtered predicates so co-located KDS screens each match their own row
            var predicate = predicates.FirstOrDefault(x =>
                x.ProductionPlace == sourceItem.Kitchen?.Id &&
                x.ShowStatus == kdsOrderKitchenStatus);

            if (predicate != null)
            {
                if (predicate.BumpToStatus.HasValue)
                {
                    var newItemStatus = predicate.BumpToStatus.Value.MapToProcessingStatus();
                    // Dictionary.Add throws if the same item appears twice. That would abort the
                    // whole bump through BumpOrder's catch.
                    itemsToUpdate.Add(item, newItemStatus);
                    PluginContext.Log.Info(
                        $"Set bump {item.Id} from {itemStatus}({kdsOrderKitchenStatus}) to {newItemStatus}({predicate.BumpToStatus})");

                    // When the item itself is bumped, its separate modifiers are collected too.
                    // Modifiers already in the map keep their first target.
                    CollectSeparateModifiersForBump(item, predicates, modifiersToUpdate);
                    // Skips the fallback below, which only handles items that got no bump target
                    // of their own.
                    continue;
                }
            }

            // Independent modifier fallback (US3): modifiers may have different KDS status
            if (item.IsSeparate && item.UnfilteredSeparateModifiers != null)
            {
                // The fallback is reached when no predicate matched the item or its predicate has
                // no target. It requires a separate item with UnfilteredSeparateModifiers set, yet
                // it walks item.Modifiers.
                foreach (var modifier in item.Modifiers)
                {
                    if (modifier?.IsSeparate != true || modifier.SourceModifierItem == null)
                        continue;

                    var modifierStatus = modifier.SourceModifierItem.ProcessingStatus;
                    var modifierKdsStatus = modifierStatus.MapToWebKitchenStatus();

                    var modifierPredicate = predicates.FirstOrDefault(x =>
                        x.ProductionPlace == modifier.KitchenId &&
                        x.ShowStatus == modifierKdsStatus);

                    if (modifierPredicate != null)
                    {
                        if (modifierPredicate.BumpToStatus.HasValue)
                        {
                            var newModifierStatus = modifierPredicate.BumpToStatus.Value.MapToProcessingStatus();
                            // The indexer overwrites any earlier entry for the same modifier, so
                            // here the last assignment wins.
                            modifiersToUpdate[modifier] = newModifierStatus;
                            PluginContext.Log.Info(
                                $"Set modifier bump {modifier.Id} from {modifierStatus}({modifierKdsStatus}) to {newModifierStatus}({modifierPredicate.BumpToStatus})");
                        }
                    }
                }
            }
        }

        // Either map may be empty. The caller treats an empty item map as not single-status, so
        // the screen is still refreshed.
        return (itemsToUpdate, modifiersToUpdate);
    }
}
