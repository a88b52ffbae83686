/*
 * Forwards kitchen item status changes and order status changes to PluginContext.Operations. Each
 * method picks the overload with or without credentials depending on whether credentials were
 * supplied.
 */
namespace Brarovo.Front.Api.WebKDS.Services
{
    using System.Collections.Generic;
    using Brarovo.Front.Api.Data.Kitchen;
    using Brarovo.Front.Api.Data.Security;

    /// <summary>V10+ implementation using IOperationService and ICredentials.</summary>
    public class KitchenOperationDispatcherV10 : IKitchenOperationDispatcher
    {
        public void ChangeItemsStatus(
            IKitchenOrder order,
            IReadOnlyList<IKitchenOrderCookingItem> cookingItems,
            IReadOnlyList<IKitchenOrderModifierItem> separateModifiers,
            KitchenOrderItemProcessingStatus newStatus,
            ICredentials credentials)
        {
            // Null credentials select the overload that takes none, so the change is requested
            // without explicit credentials.
            if (credentials != null)
                PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(order, cookingItems, separateModifiers, newStatus, credentials);
            else
                PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(order, cookingItems, separateModifiers, newStatus);
        }

        public void SetOrderStatus(IKitchenOrder order, KitchenOrderProcessingStatus status, ICredentials credentials)
        {
            // This overload takes credentials before the status, which is the reverse of the
            // item-status call above.
            if (credentials != null)
                PluginContext.Operations.SetKitchenOrderProcessingStatus(order, credentials, status);
            else
                PluginContext.Operations.SetKitchenOrderProcessingStatus(order, status);
        }
    }
}
