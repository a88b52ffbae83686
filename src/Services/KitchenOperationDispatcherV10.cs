/*
 * Forwards kitchen item and order status changes to PluginContext.Operations. Each call picks the
 * overload with credentials when credentials are supplied, and the overload without them
 * otherwise.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Production-реализация <see cref="IKitchenOperationDispatcher"/> поверх
    /// iikoRMS V10 <c>IOperationService</c>. Прозрачный wrapper: no-credential
    /// вызовы идут в overload V10 без <see cref="ICredentials"/>, иначе
    /// передаются credentials.
    /// </summary>
    public class KitchenOperationDispatcherV10 : IKitchenOperationDispatcher
    {
        public bool ChangeItemsStatus(
            IKitchenOrder order,
            IReadOnlyList<IKitchenOrderCookingItem> cookingItems,
            IReadOnlyList<IKitchenOrderModifierItem> separateModifiers,
            KitchenOrderItemProcessingStatus newStatus,
            ICredentials credentials)
        {
            // Returns the operation's own boolean result unchanged.
            return credentials != null
                ? PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                      order, cookingItems, separateModifiers, newStatus, credentials)
                : PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                      order, cookingItems, separateModifiers, newStatus);
        }

        public void SetOrderStatus(
            IKitchenOrder order,
            KitchenOrderProcessingStatus status,
            ICredentials credentials)
        {
            // This operation takes credentials before the status, unlike the item-status call
            // above.
            if (credentials != null)
                PluginContext.Operations.SetKitchenOrderProcessingStatus(order, credentials, status);
            else
                PluginContext.Operations.SetKitchenOrderProcessingStatus(order, status);
        }
    }
}
