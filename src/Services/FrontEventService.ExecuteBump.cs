/*
 * Applies requested status changes to one kitchen order by grouping its items, and then its
 * modifiers, by target status and making one dispatcher call per group. After each item group, any
 * separate modifiers of those items that are not in the item's Modifiers list are re-sent with
 * their own current status. A failing group is logged and skipped, but a permission denial stops
 * the whole run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.WebKDS.Helpers;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public partial class FrontEventService
    {
        /// <summary>
        /// The credentials value, null by default, is passed unchanged to every dispatcher call.
        /// </summary>
        private void ExecuteItemsAndModifiersBump(IKitchenOrder kitchenOrder, Dictionary<KitchenOrderItem, KitchenOrderItemProcessingStatus> itemsToUpdate, Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus> modifiersToUpdate, ICredentials credentials = null)
        {
            // Grouping by target status turns A→Cooked, B→Cooked, C→Ready into two groups,
            // Cooked:[A,B] and Ready:[C], so two calls are made instead of three.
            foreach (var groupByStatus in itemsToUpdate.GroupBy(kvp => kvp.Value).ToDictionary(g => g.Key, g => g.Select(x => x.Key).ToList()))
            {
                // Each status group fails on its own: the error is logged, the next group still
                // runs, and a group may end up only partly applied. A permission error goes to the
                // caller instead.
                try
                {
                    var items = groupByStatus.Value;
                    PluginContext.Log.Info(
                        $"Start bump {string.Join(", ", groupByStatus.Value.Select(x => x.Id))}");

                    // The empty modifier list limits this call to the group's cooking items.
                    this._opsDispatcher.ChangeItemsStatus(kitchenOrder, items.Select(item => item.SourceCookingItem).ToList(), new List<IKitchenOrderModifierItem>(),
                        groupByStatus.Key, credentials);

                    foreach (var item in items)
                    {
                        if (item.UnfilteredSeparateModifiers != null)
                        {
                            foreach (var subMod in item.UnfilteredSeparateModifiers)
                            {
                                // Each separate modifier missing from Modifiers gets its own call
                                // with its own current ProcessingStatus, not the group's target
                                // status.
                                if (!item.Modifiers.Contains(subMod))
                                {
                                    this._opsDispatcher.ChangeItemsStatus(kitchenOrder, new List<IKitchenOrderCookingItem>(), new List<IKitchenOrderModifierItem>() { subMod.SourceModifierItem },
                                        subMod.SourceModifierItem.ProcessingStatus, credentials);
                                }
                            }
                        }
                    }

                    PluginContext.Log.Info($"Bump finished");
                }
                catch (Exception ex)
                {
                    // The bare throw keeps the stack trace and leaves every later item group and
                    // all modifier groups unprocessed.
                    if (ex is Exceptions.PermissionDeniedException)
                        throw;
                    PluginContext.Log.Error($"Bump item ERROR! {string.Join(", ", groupByStatus.Value.Select(x => x.Id))} {kitchenOrder.Number}, message: {ex.Message}");
                }
            }

            // Modifier groups run only after every item group, using the same grouping by target
            // status.
            foreach (var groupByStatus in modifiersToUpdate.GroupBy(kvp => kvp.Value).ToDictionary(g => g.Key, g => g.Select(x => x.Key).ToList()))
            {
                try
                {
                    var modifiers = groupByStatus.Value.Select(m => m.SourceModifierItem).ToList();

                    PluginContext.Log.Info($"Start bump modifiers {string.Join(", ", groupByStatus.Value.Select(x => x.Id))} to {groupByStatus.Key}");
                    // The empty cooking-item list limits this call to the group's modifiers.
                    this._opsDispatcher.ChangeItemsStatus(kitchenOrder, new List<IKitchenOrderCookingItem>(), modifiers,
                        groupByStatus.Key, credentials);

                    PluginContext.Log.Info("Bump modifiers finished");
                }
                catch (Exception ex)
                {
                    if (ex is Exceptions.PermissionDeniedException)
                        throw;
                    PluginContext.Log.Error($"Bump modifiers ERROR! {string.Join(", ", groupByStatus.Value.Select(x => x.Id))} {kitchenOrder.Number}, message: {ex.Message}");
                }
            }
        }
        
        
    }
}
