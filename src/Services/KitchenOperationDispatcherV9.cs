/*
 * Carries out kitchen item and order status changes by forwarding them to the plugin operations
 * API. The credentials parameter of each method is not passed on.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Dispatcher for kitchen operations, executing actions through the plugin operations API.
    /// </summary>
    public class KitchenOperationDispatcherV9 : IKitchenOperationDispatcher
    {
        public bool ChangeItemsStatus(
            IKitchenOrder order,
            IReadOnlyList<IKitchenOrderCookingItem> cookingItems,
            IReadOnlyList<IKitchenOrderModifierItem> separateModifiers,
            KitchenOrderItemProcessingStatus newStatus,
            ICredentials credentials)
        {
            // Returns the operations API's result for changing the given cooking items and
            // separate modifiers to the new status.
            return PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                order, cookingItems, separateModifiers, newStatus);
        }

        public void SetOrderStatus(IKitchenOrder order, KitchenOrderProcessingStatus status, ICredentials credentials)
        {
            PluginContext.Operations.SetKitchenOrderProcessingStatus(order, status);
        }
    }
}
