using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Диспетчер операций над кухонными заказами.
    /// </summary>
    public interface IKitchenOperationDispatcher
    {
        /// <summary>
        /// Изменяет статус блюд и отдельных модификаторов кухонного заказа.
        /// </summary>
        bool ChangeItemsStatus(IKitchenOrder order, IReadOnlyList<IKitchenOrderCookingItem> cookingItems, IReadOnlyList<IKitchenOrderModifierItem> separateModifiers, KitchenOrderItemProcessingStatus newStatus, ICredentials credentials);

        /// <summary>
        /// Устанавливает статус кухонного заказа.
        /// </summary>
        void SetOrderStatus(IKitchenOrder order, KitchenOrderProcessingStatus status, ICredentials credentials);
    }
}
