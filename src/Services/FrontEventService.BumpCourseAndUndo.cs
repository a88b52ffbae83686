/*
 * Bumps the non-deleted items of one course of a KDS order to the next status set for the screen,
 * and undoes actions with an extra step for multi-workshop delegation. BumpCourse first offers the
 * bump to the multi-workshop path. Otherwise it finds the order in the screen cache and resolves
 * the screen's settings. For each course item it picks the main-item predicate that matches the
 * item's kitchen and shown status, and that predicate's BumpToStatus becomes the target. Items are
 * grouped by target status so each status is sent in one ChangeItemsStatus call, and separate
 * modifiers follow in their own calls. UndoAction wraps UndoActionCore and, after a successful
 * delegated undo, asks the multi-workshop service to complete it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Helpers;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public partial class FrontEventService
    {
        /// <summary>
        /// Returns without changing anything in several cases: the order is not cached, the course
        /// has no items, the screen uses order-status predicates, or there are no main predicates.
        /// Only PermissionDeniedException and MultiWorkshopException reach the caller.
        /// </summary>
        public void BumpCourse(Guid orderId, int courseNumber, string screenCode,
            ICredentials credentials = null,
            Guid? operationId = null)
        {
            try
            {
                // The multi-workshop path gets the bump with scope "course" and the course number.
                // If it reports the bump as handled, nothing is done locally.
                if (TryMultiWorkshopBump(orderId, screenCode, "course", null,
                    courseNumber, operationId, credentials))
                {
                    return;
                }

                // When the screen code is not cached, screen stays null. The null then flows
                // through the next lines, so a missing screen, order or source order all end at
                // the kitchenOrder check.
                _screenUpdateService.CachedOrders.TryGetValue(screenCode, out var screen);
                var kdsOrder = screen?.Orders?.FirstOrDefault(x => x.Id == orderId);
                var kitchenOrder = kdsOrder?.SourceKitchenOrder;

                PluginContext.Log.Info($"Bump course {courseNumber} for order {kdsOrder?.Number ?? kitchenOrder?.Number} from screen {screenCode}");

                if (kitchenOrder == null)
                {
                    PluginContext.Log.Warn($"BumpCourse: kitchenOrder is not found {orderId}");
                    return;
                }

                // Get items for this course from kdsOrder.Items
                var courseItems = kdsOrder.Items
                    .Where(item => item != null && !item.Deleted && item.Course == courseNumber)
                    .ToList();

                // An empty course, e.g. course 3 on an order holding only courses 1 and 2, logs
                // and returns before the screen's Updating flag is touched.
                if (!courseItems.Any())
                {
                    PluginContext.Log.Info($"BumpCourse: No items found for course {courseNumber} in order {kdsOrder.Number}");
                    return;
                }

                PluginContext.Log.Info($"BumpCourse: Found {courseItems.Count} items for course {courseNumber}");

                var kdsSettings = _settingsService.GetCached();
                // Falls back to the first configured screen when no code matches. With no screens
                // at all, kdsScreen is null and the predicate check below returns.
                var kdsScreen = kdsSettings?.Screens?.FirstOrDefault(x => x.Code == screenCode) ?? kdsSettings?.Screens?.FirstOrDefault();

                // Screens that track status per order do not support course bumps.
                if (kdsScreen?.HasOrderStatusPredicates == true)
                {
                    PluginContext.Log.Info($"BumpCourse: blocked on independent-status screen {screenCode} for order {kitchenOrder.Number}");
                    return;
                }

                var mainPredicates = kdsScreen?.MainItemPredicates;

                // Only null is rejected. An empty list passes, no predicate matches any item, and
                // no status changes, but Updating stays true, so the finally block still sends a
                // screen update.
                if (mainPredicates == null)
                {
                    PluginContext.Log.Warn("BumpCourse: mainItemPredicates is empty");
                    return;
                }

                try
                {
                    // Set before any status change. The finally block clears it and sends one
                    // UpdateScreen unless it was already cleared below.
                    kdsScreen.Updating = true;
                    var itemsBumpStatus = new Dictionary<KitchenOrderItem, KitchenOrderItemProcessingStatus>();
                    var modifiersBumpStatus = new Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus>();

                    foreach (var item in courseItems)
                    {
                        WebKitchenStatus KDSOrderKitchenStatus;
                        var sourceItem = item.SourceCookingItem;

                        if (sourceItem == null)
                        {
                            PluginContext.Log.Warn($"BumpCourse: sourceItem is null for item {item.Id}");
                            continue;
                        }
                        var currentStatus = sourceItem.ProcessingStatus;

                        // The second argument says whether an estimated cooking begin time exists,
                        // so the same ProcessingStatus can map to different web statuses.
                        KDSOrderKitchenStatus = currentStatus.MapToWebKitchenStatus(sourceItem.EstimatedCookingBeginTime.HasValue);

                        // Takes the first predicate whose production place equals the item's
                        // kitchen id and whose shown status equals the mapped status, so list
                        // order settles ties.
                        var itemWebKitchenStatus = mainPredicates.FirstOrDefault(x =>
                            x.ProductionPlace == sourceItem.Kitchen?.Id &&
                            x.ShowStatus == KDSOrderKitchenStatus);

                        if (itemWebKitchenStatus != null)
                        {
                            if (itemWebKitchenStatus.BumpToStatus.HasValue)
                            {
                                var bumpStatus = itemWebKitchenStatus.BumpToStatus.Value.MapToProcessingStatus();
                                // An item with a bump target also has its separate modifiers
                                // collected by CollectSeparateModifiersForBump. The continue then
                                // skips the modifier loop below.
                                itemsBumpStatus.Add(item, bumpStatus);
                                PluginContext.Log.Info($"Set bump {item.Id} from {currentStatus}({KDSOrderKitchenStatus}) to {bumpStatus}({itemWebKitchenStatus.BumpToStatus})");
                                CollectSeparateModifiersForBump(item, mainPredicates, modifiersBumpStatus);
                                continue;
                            }
                        }

                        // Reached when no predicate matches the item or the match has no
                        // BumpToStatus. The item itself is not bumped, but each separate modifier
                        // is matched on its own KitchenId and status.
                        if (item.IsSeparate && item.UnfilteredSeparateModifiers != null)
                        {
                            foreach (var modifier in item.Modifiers)
                            {
                                if (modifier?.IsSeparate != true) continue;
                                if (modifier.SourceModifierItem == null) continue;
                                var currentModifierStatus = modifier.SourceModifierItem.ProcessingStatus;

                                WebKitchenStatus modifierKdsStatus = currentModifierStatus.MapToWebKitchenStatus(
                                    modifier.SourceModifierItem.EstimatedCookingBeginTime.HasValue);

                                var modifierWebKitchenStatus = mainPredicates.FirstOrDefault(x =>
                                    x.ProductionPlace == modifier.KitchenId &&
                                    x.ShowStatus == modifierKdsStatus);

                                if (modifierWebKitchenStatus != null)
                                {
                                    if (modifierWebKitchenStatus.BumpToStatus.HasValue)
                                    {
                                        var modifierBumpStatus = modifierWebKitchenStatus.BumpToStatus.Value.MapToProcessingStatus();
                                        // The indexer overwrites an entry a modifier may already
                                        // have, where Add would throw.
                                        modifiersBumpStatus[modifier] = modifierBumpStatus;
                                        PluginContext.Log.Info($"Set modifier bump {modifier.Id} from {currentModifierStatus}({modifierKdsStatus}) to {modifierBumpStatus}({modifierWebKitchenStatus.BumpToStatus})");
                                    }
                                }
                            }
                        }
                    }

                    // Groups items by target status. For example, two items going to Cooking and
                    // one going to Ready form two groups, which means two dispatcher calls.
                    var bumps = itemsBumpStatus
                        .GroupBy(kvp => kvp.Value)
                        .ToDictionary(g => g.Key, g => g.Select(kvp => kvp.Key).ToList());

                    // When there is exactly one item group and no modifier changes, the flag is
                    // cleared here, so the finally block sends no UpdateScreen. Zero groups keep
                    // the flag true, and the finally block then sends an update.
                    if (bumps.Count == 1 && !modifiersBumpStatus.Any())
                    {
                        // set updating false for fast updating screen
                        kdsScreen.Updating = false;
                    }

                    foreach (var bump in bumps)
                    {
                        try
                        {
                            var bumpedItems = bump.Value;
                            PluginContext.Log.Info($"Start bump course items {string.Join(", ", bump.Value.Select(x => x.Id))}");
                            _opsDispatcher.ChangeItemsStatus(kitchenOrder, bumpedItems
                                .Select(item => item.SourceCookingItem)
                                .ToList(), new List<IKitchenOrderModifierItem>(),
                                bump.Key, credentials);
                            
                            // Change modifier status
                            var modifiersToBump = bumpedItems
                                .Where(item => item.UnfilteredSeparateModifiers != null)
                                .SelectMany(item => item.UnfilteredSeparateModifiers
                                    .Where(modifier => modifier?.SourceModifierItem != null && !item.Modifiers.Contains(modifier)))
                                .GroupBy(m => m.SourceModifierItem.ProcessingStatus);

                            foreach (var kv in modifiersToBump)
                            {
                                _opsDispatcher.ChangeItemsStatus(
                                    kitchenOrder,
                                    new List<IKitchenOrderCookingItem>(),
                                    kv.Select(m => m.SourceModifierItem).ToList(),
                                    kv.Key,
                                    credentials);
                            }

                            PluginContext.Log.Info($"Bump course items finished");
                        }
                        catch (Exception e)
                        {
                            // A failure in one status group is logged and the next group still
                            // runs. Only a permission denial escapes, through the outer catch, to
                            // the caller.
                            if (e is PermissionDeniedException)
                                throw;
                            PluginContext.Log.Error($"Bump course items ERROR! {string.Join(", ", bump.Value.Select(x => x.Id))} {kitchenOrder.Number}, message: {e.Message}");
                        }
                    }

                    // Handle separate modifier status bumps
                    var modifierBumps = modifiersBumpStatus
                        .GroupBy(kvp => kvp.Value)
                        .ToDictionary(g => g.Key, g => g.Select(kvp => kvp.Key).ToList());

                    foreach (var bump in modifierBumps)
                    {
                        try
                        {
                            var modifiersToChangeStatus = bump.Value.Select(m => m.SourceModifierItem).ToList();
                            PluginContext.Log.Info($"Start bump course modifiers {string.Join(", ", bump.Value.Select(x => x.Id))} to {bump.Key}");

                            _opsDispatcher.ChangeItemsStatus(kitchenOrder,
                                new List<IKitchenOrderCookingItem>(),
                                modifiersToChangeStatus,
                                bump.Key,
                                credentials);

                            PluginContext.Log.Info($"Bump course modifiers finished");
                        }
                        catch (Exception e)
                        {
                            if (e is PermissionDeniedException)
                                throw;
                            PluginContext.Log.Error($"Bump course modifiers ERROR! {string.Join(", ", bump.Value.Select(x => x.Id))} {kitchenOrder.Number}, message: {e.Message}");
                        }
                    }
                }
                finally
                {
                    // Runs even when a permission denial escapes, so the flag never stays set
                    // after the method ends.
                    if (kdsScreen.Updating)
                    {
                        kdsScreen.Updating = false;

                        PluginContext.Log.Info($"Sending notification UpdateCustomerScreenOrder");
                        // The screen update carries a reason label, the kitchen order id and the
                        // screen code.
                        _screenUpdateService.UpdateScreen("BumpCourse", kitchenOrder.Id, screenCode);
                    }

                }

                PluginContext.Log.Info($"Bump course {courseNumber} finished");
            }
            catch (Exception ex)
            {
                // Any other error is logged and swallowed, so the caller sees a normal return.
                if (ex is PermissionDeniedException || ex is MultiWorkshopException) throw;
                PluginContext.Log.Error($"Error while bumping course {courseNumber}", ex);
            }
        }

        public UndoResponse UndoAction(UndoRequest request, ICredentials credentials = null)
        {
            // The out flag reports whether the undo was handed to the main paired workshop.
            var response = UndoActionCore(request, credentials, out var delegatedToMainPaired);

            // Completion runs only for a successful delegated undo with a non-null request and a
            // configured multi-workshop service.
            if (delegatedToMainPaired && response.Success && request != null && _multiWorkshop != null)
            {
                try
                {
                    _multiWorkshop.CompleteDelegatedUndo(request);
                }
                catch (MultiWorkshopException mwoEx)
                {
                    // A failed history save is only logged. The response still returns unchanged
                    // as successful.
                    PluginContext.Log.Warn("[MultiWorkshop] Undo history save failed: " + mwoEx.Message);
                }
            }

            return response;
        }

    }
}
