/*
 * Forwards kitchen item and order status changes to PluginContext.Operations, passing the order,
 * the items, the separate modifiers and the target status through unchanged.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public class KitchenOperationDispatcherV9 : IKitchenOperationDispatcher
    {
        public void ChangeItemsStatus(
            IKitchenOrder order,
            IReadOnlyList<IKitchenOrderCookingItem> cookingItems,
            IReadOnlyList<IKitchenOrderModifierItem> separateModifiers,
            KitchenOrderItemProcessingStatus newStatus,
            Data.Security.ICredentials credentials)
        {
            // Cooking items and separate modifiers are moved to the same new status in one call.
            PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                order,
                cookingItems,
                separateModifiers,
                newStatus);
        }

        public void SetOrderStatus(
            IKitchenOrder order,
            KitchenOrderProcessingStatus status,
            Data.Security.ICredentials credentials)
        {
            PluginContext.Operations.SetKitchenOrderProcessingStatus(order, status);
        }
    }
}
