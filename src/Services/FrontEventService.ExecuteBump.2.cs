/*
 * Applies requested processing-status changes to a kitchen order in two passes: first items, then
 * modifiers, each grouped by target status so every group goes out in one
 * ChangeKitchenOrderItemsProcessingStatus call. After each item group, separate modifiers missing
 * from the item's Modifiers collection get their own call. Each group has its own try/catch, so a
 * failing group is logged and the remaining groups still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
	public partial class FrontEventService
	{
		private void ExecuteItemsAndModifiersBump(IKitchenOrder kitchenOrder, Dictionary<KitchenOrderItem, KitchenOrderItemProcessingStatus> itemsToUpdate, Dictionary<KitchenOrderModifier, KitchenOrderItemProcessingStatus> modifiersToUpdate)
		{
			// Grouping the dictionary by its values yields one batch per target status; for
			// example, three items with two going to status A and one to B produce two calls.
			// ToDictionary cannot hit duplicate keys because group keys are distinct.
			foreach (KeyValuePair<KitchenOrderItemProcessingStatus, List<KitchenOrderItem>> keyValuePair in (from kvp in itemsToUpdate
				group kvp by kvp.Value into g
				select g).ToDictionary((IGrouping<KitchenOrderItemProcessingStatus, KeyValuePair<KitchenOrderItem, KitchenOrderItemProcessingStatus>> g) => g.Key, (IGrouping<KitchenOrderItemProcessingStatus, KeyValuePair<KitchenOrderItem, KitchenOrderItemProcessingStatus>> g) => (from x in g
				select x.Key).ToList<KitchenOrderItem>()))
			{
				try
				{
					List<KitchenOrderItem> list = keyValuePair.Value;
					PluginContext.Log.Info("Start bump " + string.Join(", ", from x in keyValuePair.Value
					select x.Id));
					PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, (from item in list
					select item.SourceCookingItem).ToList<IKitchenOrderCookingItem>(), new List<IKitchenOrderModifierItem>(), keyValuePair.Key);
					foreach (KitchenOrderItem kitchenOrderItem in list)
					{
						if (kitchenOrderItem.UnfilteredSeparateModifiers != null)
						{
							foreach (KitchenOrderModifier kitchenOrderModifier in kitchenOrderItem.UnfilteredSeparateModifiers)
							{
								// Only separate modifiers not already in Modifiers are sent, and
								// they get their source modifier's current ProcessingStatus rather
								// than the group's target status.
								if (!kitchenOrderItem.Modifiers.Contains(kitchenOrderModifier))
								{
									PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, new List<IKitchenOrderCookingItem>(), new List<IKitchenOrderModifierItem>
									{
										kitchenOrderModifier.SourceModifierItem
									}, kitchenOrderModifier.SourceModifierItem.ProcessingStatus);
								}
							}
						}
					}
					PluginContext.Log.Info("Bump finished");
				}
				catch (Exception ex)
				{
					// Only the exception message is logged; the exception is swallowed and the
					// loop moves to the next status group.
					PluginContext.Log.Error(string.Format("Bump item ERROR! {0} {1}, message: {2}", string.Join(", ", from x in keyValuePair.Value
					select x.Id), kitchenOrder.Number, ex.Message));
				}
			}
			// The modifier pass runs after every item group has been attempted, whether or not any
			// item group failed.
			foreach (KeyValuePair<KitchenOrderItemProcessingStatus, List<KitchenOrderModifier>> keyValuePair2 in (from kvp in modifiersToUpdate
				group kvp by kvp.Value into g
				select g).ToDictionary((IGrouping<KitchenOrderItemProcessingStatus, KeyValuePair<KitchenOrderModifier, KitchenOrderItemProcessingStatus>> g) => g.Key, (IGrouping<KitchenOrderItemProcessingStatus, KeyValuePair<KitchenOrderModifier, KitchenOrderItemProcessingStatus>> g) => (from x in g
				select x.Key).ToList<KitchenOrderModifier>()))
			{
				try
				{
					List<IKitchenOrderModifierItem> modifierItems = (from m in keyValuePair2.Value
					select m.SourceModifierItem).ToList<IKitchenOrderModifierItem>();
					PluginContext.Log.Info(string.Format("Start bump modifiers {0} to {1}", string.Join(", ", from x in keyValuePair2.Value
					select x.Id), keyValuePair2.Key));
					// An empty cooking-item list is passed, so this call changes only the listed
					// modifiers.
					PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, new List<IKitchenOrderCookingItem>(), modifierItems, keyValuePair2.Key);
					PluginContext.Log.Info("Bump modifiers finished");
				}
				catch (Exception ex2)
				{
					PluginContext.Log.Error(string.Format("Bump modifiers ERROR! {0} {1}, message: {2}", string.Join(", ", from x in keyValuePair2.Value
					select x.Id), kitchenOrder.Number, ex2.Message));
				}
			}
		}
	}
}
