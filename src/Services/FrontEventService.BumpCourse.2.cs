/*
 * Moves every live item of one course in a cached kitchen order to its next processing status,
 * using the screen's rules that map the current status and kitchen to a bump target. The order and
 * its items come from the screen update service's cache, and the rules come from the cached
 * settings. Items are collected first, then changed in one call per target status, and separate
 * modifiers follow the same rules. A shared Updating flag on the screen settings is raised for the
 * whole run, and the finally block sends a single screen refresh when the flag is still set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Сервис работы с событиями
    /// </summary>
    public partial class FrontEventService
    {
        /// <summary>
        /// Продвинуть состав по курсу
        /// </summary>
        /// <param name="orderId">Id заказа</param>
        /// <param name="courseNumber">Номер курса</param>
        /// <param name="screenCode">Id экрана</param>
        public void BumpCourse(Guid orderId, int courseNumber, string screenCode)
        {
            try
            {
                // An unknown screen code gives a null screen, so the whole lookup chain below
                // yields null and the method stops at the sourceOrder check.
                var screen = _screenUpdateService.CachedOrders.TryGetValue(screenCode, out var s) ? s : null;
                var cachedOrder = screen?.Orders?.FirstOrDefault(x => x.Id == orderId);
                var sourceOrder = cachedOrder?.SourceKitchenOrder;

                // The cached order number is preferred, and the source kitchen order number is
                // used only when the first is null.
                PluginContext.Log.Info($"Bump course {courseNumber} for order {cachedOrder?.Number ?? sourceOrder?.Number} from screen {screenCode}");

                if (sourceOrder == null)
                {
                    PluginContext.Log.Warn($"BumpCourse: kitchenOrder is not found {orderId}");
                    return;
                }

                // Deleted items and null entries are skipped, so a course holding only deleted
                // items ends at the empty check below.
                var courseItems = cachedOrder.Items
                    .Where(item => item != null && !item.Deleted && item.Course == courseNumber)
                    .ToList();

                if (!courseItems.Any())
                {
                    PluginContext.Log.Info($"BumpCourse: No items found for course {courseNumber} in order {cachedOrder.Number}");
                    return;
                }

                PluginContext.Log.Info($"BumpCourse: Found {courseItems.Count} items for course {courseNumber}");

                var kdsSettingsData = _settingsService.GetCached();

                // When no screen has this code, the rules of the first configured screen are
                // applied instead.
                var screenDto = kdsSettingsData?.Screens?.FirstOrDefault(x => x.Code == screenCode) ?? kdsSettingsData?.Screens?.FirstOrDefault();
                var mainItemPredicates = screenDto?.MainItemPredicates;

                if (mainItemPredicates == null)
                {
                    PluginContext.Log.Warn("BumpCourse: mainItemPredicates is empty");
                    return;
                }

                try
                {
                    // Чтобы отсечь при ассоциации событие обновления заказа
                    screenDto.Updating = true;

                    var itemsToBump = new Dictionary<KitchenOrderItem, KitchenOrderItemProcessingStatus>();
                    var modifiersToBump = new Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus>();

                    foreach (var item in courseItems)
                    {
                        var sourceItem = item.SourceCookingItem;
                        if (sourceItem == null)
                        {
                            PluginContext.Log.Warn($"BumpCourse: sourceItem is null for item {item.Id}");
                            continue;
                        }

                        var currentStatus = sourceItem.ProcessingStatus;
                        // The web status depends on whether an estimated cooking begin time is
                        // set, so the same processing status can match different rules.
                        var KDSOrderKitchenStatus = currentStatus.MapToWebKitchenStatus(sourceItem.EstimatedCookingBeginTime.HasValue);

                        // The first rule matching both the item's kitchen and its shown status
                        // wins; an item with no kitchen is matched against rules whose production
                        // place is null.
                        var rule = mainItemPredicates.FirstOrDefault(x => x.ProductionPlace == sourceItem.Kitchen?.Id && x.ShowStatus == KDSOrderKitchenStatus);

                        if (rule != null && rule.BumpToStatus.HasValue)
                        {
                            var bumpStatus = rule.BumpToStatus.Value.MapToProcessingStatus();
                            // Dictionary.Add throws on a repeated item, which abandons the whole
                            // bump through the outer catch, while the finally block still runs.
                            itemsToBump.Add(item, bumpStatus);

                            PluginContext.Log.Info($"Set bump {item.Id} from {currentStatus}({KDSOrderKitchenStatus}) to {bumpStatus}({rule.BumpToStatus})");

                            CollectSeparateModifiersForBump(item, mainItemPredicates, modifiersToBump);
                        }
                        else if (item.IsSeparate && item.UnfilteredSeparateModifiers != null)
                        {
                            // Reached only for separate items that have no bump rule of their own;
                            // each separate modifier is then matched by its own kitchen id.
                            foreach (var modifier in item.Modifiers)
                            {
                                if (modifier?.IsSeparate != true || modifier.SourceModifierItem == null)
                                    continue;

                                var modifierStatus = modifier.SourceModifierItem.ProcessingStatus;
                                // Modifiers are always mapped as if no estimated cooking begin
                                // time were set.
                                var modifierKdsStatus = modifierStatus.MapToWebKitchenStatus(false);

                                var modifierRule = mainItemPredicates.FirstOrDefault(x => x.ProductionPlace == modifier.KitchenId && x.ShowStatus == modifierKdsStatus);

                                if (modifierRule != null && modifierRule.BumpToStatus.HasValue)
                                {
                                    var modifierBumpStatus = modifierRule.BumpToStatus.Value.MapToProcessingStatus();
                                    // The indexer is used here, so a modifier already collected is
                                    // overwritten rather than causing an exception.
                                    modifiersToBump[modifier] = modifierBumpStatus;

                                    PluginContext.Log.Info($"Set modifier bump {modifier.Id} from {modifierStatus}({modifierKdsStatus}) to {modifierBumpStatus}({modifierRule.BumpToStatus})");
                                }
                            }
                        }
                    }

                    // Items are grouped by target status because each operation call takes a
                    // single status; for example, three items bound for statuses A, A and B give
                    // two groups.
                    var itemsByStatus = itemsToBump.GroupBy(kvp => kvp.Value).ToDictionary(g => g.Key, g => g.Select(x => x.Key).ToList());

                    // With exactly one item group and no modifiers, the flag is cleared early, so
                    // the finally block sends no refresh of its own. With zero groups or several
                    // groups, the flag stays set and one refresh is sent at the end.
                    if (itemsByStatus.Count == 1 && !modifiersToBump.Any()) 
                    {
                        screenDto.Updating = false;
                    }

                    foreach (var group in itemsByStatus)
                    {
                        // Each group has its own try/catch, so a failed group is logged and the
                        // remaining groups are still processed.
                        try
                        {
                            var items = group.Value;
                            PluginContext.Log.Info($"Start bump course items {string.Join(", ", group.Value.Select(x => x.Id))}");
                            PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                sourceOrder,
                                items.Select(item => item.SourceCookingItem).ToList(),
                                new List<IKitchenOrderModifierItem>(),
                                group.Key);

                            // Модификаторы
                            var modifiersForItems = items
                                .Where(item => item.UnfilteredSeparateModifiers != null)
                                .SelectMany(item => item.UnfilteredSeparateModifiers
                                    .Where(modifier => modifier?.SourceModifierItem != null && !item.Modifiers.Contains(modifier)))
                                .GroupBy(m => m.SourceModifierItem.ProcessingStatus);

                            // These are unfiltered separate modifiers that do not appear in the
                            // item's Modifiers list, grouped by their current status, and each
                            // group is passed with that same status as the target.
                            foreach (var modifierGroup in modifiersForItems)
                            {
                                PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                    sourceOrder,
                                    new List<IKitchenOrderCookingItem>(),
                                    modifierGroup.Select(m => m.SourceModifierItem).ToList(),
                                    modifierGroup.Key);
                            }

                            PluginContext.Log.Info($"Bump course items finished");
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error($"Bump course items ERROR! {string.Join(", ", group.Value.Select(x => x.Id))} {sourceOrder.Number}, message: {ex.Message}");
                        }
                    }

                    // Modifiers collected by either path are grouped by target status and sent in
                    // separate calls that pass no cooking items.
                    var modifiersByStatus = modifiersToBump.GroupBy(kvp => kvp.Value).ToDictionary(g => g.Key, g => g.Select(x => x.Key).ToList());
                    foreach (var group in modifiersByStatus)
                    {
                        try
                        {
                            var modifiers = group.Value.Select(m => m.SourceModifierItem).ToList();
                            PluginContext.Log.Info($"Start bump course modifiers {string.Join(", ", group.Value.Select(x => x.Id))} to {group.Key}");
                            PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                sourceOrder,
                                new List<IKitchenOrderCookingItem>(),
                                modifiers,
                                group.Key);
                            PluginContext.Log.Info($"Bump course modifiers finished");
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error($"Bump course modifiers ERROR! {string.Join(", ", group.Value.Select(x => x.Id))} {sourceOrder.Number}, message: {ex.Message}");
                        }
                    }
                }
                finally
                {
                    // screenDto cannot be null here, because a null screenDto would already have
                    // ended the method at the predicates check.
                    if (screenDto.Updating)
                    {
                        screenDto.Updating = false;
                        PluginContext.Log.Info("Sending notification UpdateCustomerScreenOrder");
                        _screenUpdateService.UpdateScreen("BumpCourse", sourceOrder.Id, screenCode);
                    }

                }

                // This is logged even when some groups failed, because per-group errors are caught
                // inside the loops.
                PluginContext.Log.Info($"Bump course {courseNumber} finished");
            }
            catch (Exception ex)
            {
                // This catches lookup errors and any exception escaping the bump block, so no
                // exception leaves the method.
                PluginContext.Log.Error($"Error while bumping course {courseNumber}", ex);
            }
        }
    }
}
