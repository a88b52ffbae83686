/*
 * Reverts and prepares automatic status bumps of kitchen order items and their modifiers. The
 * revert path takes a recorded undo entry and re-reads the order by id. It keeps only changes
 * whose object still exists, is not deleted, was not undone by the client and still holds the
 * status the bump set. It then groups them by the status to restore and dispatches one status
 * change per group, items before modifiers. The collect path matches each item's, or each separate
 * modifier's, mapped status and production place against the predicates, and records the target
 * status for those whose predicate defines one.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Services;

public partial class FrontEventService
{
    /// <summary>
    /// Revert cooking items and modifiers to their status which item had before bump action happened.
    /// </summary>
    /// <param name="clientHandledIds">Ids of items and modifiers which the client already reverted with explicit undo actions</param>
    private void RevertAutoBumpedItems(
        OrderBumpUndoRecord bumpUndoRecord,
        IKitchenOrder kitchenOrder,
        ICredentials credentials,
        ICollection<Guid> clientHandledIds = null)
    {
        // With both lists empty the method returns before fetching the fresh order, so no lookup
        // or dispatch happens.
        if (bumpUndoRecord.Items.Count == 0 && bumpUndoRecord.Modifiers.Count == 0)
        {
            PluginContext.Log.Info($"[UNDO] No auto-bumped items to revert for order #{kitchenOrder.Number}");
            return;
        }

        // Items objects of the argument order can be out of date by this moment (time has
        // passed since bump), work with their fresh versions from front, identified by id
        var kitchenOrderFresh = PluginContext.Operations.TryGetKitchenOrderById(kitchenOrder.Id) ?? kitchenOrder;

        // Keyed by the status to restore, so each distinct FromStatus costs one dispatch call:
        // items A and B recorded with FromStatus X and item C with Y give two groups and two
        // ChangeItemsStatus calls.
        var itemsGroups = new Dictionary<KitchenOrderItemProcessingStatus, List<IKitchenOrderCookingItem>>();
        foreach (var change in bumpUndoRecord.Items)
        {
            if (clientHandledIds is not null && clientHandledIds.Contains(change.Id))
            {
                // Client already sent explicit undo action for this item, reverting it twice would roll back other changes
                PluginContext.Log.Info($"[UNDO] Skip auto-bump revert for item {change.Id}: client sent its own undo action");
                continue;
            }

            // Items may be null, so the lookup guards both the collection and its entries; an item
            // no longer in the order is skipped without logging.
            var item = kitchenOrderFresh.Items?.FirstOrDefault(i => i is not null && i.Id == change.Id);
            if (item is null || item.Deleted)
                continue;
            // Reverting only when the item still holds the bumped status keeps a later manual
            // change from being overwritten by the undo.
            if (item.ProcessingStatus != change.ToStatus)
            {
                PluginContext.Log.Info($"[UNDO] Skip auto-bump revert for item {change.Id}: status is {item.ProcessingStatus}, expected {change.ToStatus}");
                continue;
            }
            // The group list is created on first use, and the assignment also feeds the local used
            // by the Add below.
            if (!itemsGroups.TryGetValue(change.FromStatus, out var group))
                itemsGroups[change.FromStatus] = group = new List<IKitchenOrderCookingItem>();
            group.Add(item);
        }

        var modifiersGroups = new Dictionary<KitchenOrderItemProcessingStatus, List<IKitchenOrderModifierItem>>();
        foreach (var change in bumpUndoRecord.Modifiers)
        {
            if (clientHandledIds is not null && clientHandledIds.Contains(change.Id))
            {
                // Client already sent explicit undo action for this item, reverting it twice would roll back other changes
                PluginContext.Log.Info($"[UNDO] Skip auto-bump revert for modifier {change.Id}: client sent its own undo action");
                continue;
            }

            // Modifiers are looked up in the fresh order through FindKitchenOrderModifier, and its
            // out value is not needed here.
            var modifier = FindKitchenOrderModifier(kitchenOrderFresh, change.Id, out _);
            if (modifier is null || modifier.Deleted)
                continue;
            if (modifier.ProcessingStatus != change.ToStatus)
            {
                PluginContext.Log.Info($"[UNDO] Skip auto-bump revert for modifier {change.Id}: status is {modifier.ProcessingStatus}, expected {change.ToStatus}");
                continue;
            }
            if (!modifiersGroups.TryGetValue(change.FromStatus, out var group))
                modifiersGroups[change.FromStatus] = group = new List<IKitchenOrderModifierItem>();
            group.Add(modifier);
        }

        // Reached when every recorded change was skipped by one of the filters above.
        if (!itemsGroups.Any() && !modifiersGroups.Any())
        {
            PluginContext.Log.Info($"[UNDO] Auto-bumped items of order #{kitchenOrder.Number} were changed after the bump, nothing to revert");
            return;
        }

        // modifying orders from status to status, result can differ from initial status of order, backend doesn't fix order status itself
        foreach (var group in itemsGroups)
        {
            // Each group has its own try, so a failing group is logged and the remaining groups
            // are still dispatched.
            try
            {
                PluginContext.Log.Info($"[UNDO] Reverting auto-bump of {group.Value.Count} items in order #{kitchenOrder.Number}: [{string.Join(", ", group.Value.Select(x => x.Id))}] -> {group.Key}");
                _opsDispatcher.ChangeItemsStatus(kitchenOrderFresh, group.Value, new List<IKitchenOrderModifierItem>(), group.Key, credentials);
            }
            catch (Exception ex)
            {
                // These two exception types propagate, which aborts every group not yet
                // dispatched, including all modifier groups.
                if (ex is Exceptions.PermissionDeniedException ||
                    ex is MultiWorkshopException)
                    throw;
                PluginContext.Log.Error($"[UNDO] Failed to revert auto-bumped items of order #{kitchenOrder.Number}: {ex.Message}");
            }
        }
        foreach (var group in modifiersGroups)
        {
            try
            {
                PluginContext.Log.Info($"[UNDO] Reverting auto-bump of {group.Value.Count} modifiers in order #{kitchenOrder.Number}: [{string.Join(", ", group.Value.Select(x => x.Id))}] -> {group.Key}");
                // The item list is empty here, so the call changes only the modifiers of this
                // group.
                _opsDispatcher.ChangeItemsStatus(kitchenOrderFresh, new List<IKitchenOrderCookingItem>(), group.Value, group.Key, credentials);
            }
            catch (Exception ex)
            {
                if (ex is Exceptions.PermissionDeniedException ||
                    ex is MultiWorkshopException)
                    throw;
                PluginContext.Log.Error($"[UNDO] Failed to revert auto-bumped modifiers of order #{kitchenOrder.Number}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Collect items and modifiers which should be auto-bumped to another status according to the settings variations.
    /// </summary>
    private (Dictionary<KitchenOrderItem, KitchenOrderItemProcessingStatus> Items, Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus> Modifiers) CollectItemsAndModifiersForBump(
        IEnumerable<KitchenOrderItem> items,
        List<MainItemPredicate> predicates)
    {
        // Both dictionaries are keyed by the wrapper objects. Add on the items dictionary throws
        // if the same item occurs twice in the input, while the modifiers dictionary is written
        // through its indexer, so a later match overwrites an earlier one.
        var itemsForBump = new Dictionary<KitchenOrderItem, KitchenOrderItemProcessingStatus>();
        var modifiersForBump = new Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus>();
        foreach (var kitchenOrderItem in items)
        {
            // Read before the null and deleted check so that the warning below can include its
            // status.
            var sourceItem = kitchenOrderItem?.SourceCookingItem;
            if (kitchenOrderItem is null || kitchenOrderItem.Deleted)
            {
                PluginContext.Log.Warn($"skip bump {kitchenOrderItem?.Deleted} {sourceItem?.ProcessingStatus}");
                continue;
            }
            var currentProcessingStatus = sourceItem.ProcessingStatus;
            // The mapped web kitchen status depends on whether an estimated cooking begin time is
            // set, so the same processing status can match different predicates.
            var kdsOrderKitchenStatus = currentProcessingStatus.MapToWebKitchenStatus(sourceItem.EstimatedCookingBeginTime.HasValue);
            // The first predicate for the item's kitchen and shown status wins. An item without a
            // kitchen compares against a null production place.
            var mainItemPredicate = predicates.FirstOrDefault(x => x.ProductionPlace == sourceItem.Kitchen?.Id && x.ShowStatus == kdsOrderKitchenStatus);
            // A match needs a predicate with a bump target; a predicate without one is treated
            // like no match.
            if (mainItemPredicate is { BumpToStatus: not null })
            {
                var autoBumpToStatus = mainItemPredicate.BumpToStatus.Value.MapToProcessingStatus();
                itemsForBump.Add(kitchenOrderItem, autoBumpToStatus);
                PluginContext.Log.Info($"Set bump {kitchenOrderItem.Id} from {currentProcessingStatus}({kdsOrderKitchenStatus}) to {autoBumpToStatus}({mainItemPredicate.BumpToStatus})");
                // Modifiers of a bumped item go through CollectSeparateModifiersForBump, which
                // receives the same dictionary that is returned.
                CollectSeparateModifiersForBump(kitchenOrderItem, predicates, modifiersForBump);
            }
            else if (kitchenOrderItem.IsSeparate && kitchenOrderItem.UnfilteredSeparateModifiers is not null)
            {
                foreach (var kitchenOrderItemModifier in kitchenOrderItem.Modifiers)
                {
                    var separateModifierItem = kitchenOrderItemModifier?.SourceModifierItem;
                    // Only separate modifiers that carry a source modifier item can be evaluated.
                    if (kitchenOrderItemModifier?.IsSeparate != true || separateModifierItem is null)
                        continue;
                    var currentModifierProcessingStatus = separateModifierItem.ProcessingStatus;
                    var modifierKdsStatus = currentModifierProcessingStatus.MapToWebKitchenStatus(separateModifierItem.EstimatedCookingBeginTime.HasValue);
                    // Each modifier is matched with its own KitchenId, not with the parent item's
                    // kitchen.
                    var modifierMainItemPredicate = predicates.FirstOrDefault(x => x.ProductionPlace == kitchenOrderItemModifier.KitchenId && x.ShowStatus == modifierKdsStatus);
                    if (modifierMainItemPredicate is { BumpToStatus: not null })
                    {
                        var autoBumpToStatus = modifierMainItemPredicate.BumpToStatus.Value.MapToProcessingStatus();
                        modifiersForBump[kitchenOrderItemModifier] = autoBumpToStatus;
                        PluginContext.Log.Info($"Set modifier bump {kitchenOrderItemModifier.Id} from {currentModifierProcessingStatus}({modifierKdsStatus}) to {autoBumpToStatus}({modifierMainItemPredicate.BumpToStatus})");
                    }
                }
            }
        }
        // Either dictionary can be empty when no predicate defines a bump target for the current
        // statuses.
        return (itemsForBump, modifiersForBump);
    }
}
