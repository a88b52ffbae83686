/*
 * Contract that builds a KitchenOrder from a source kitchen order, related orders, a screen and
 * the packed-on-cooking flag, optionally starting from a cached order. It also recalculates an
 * existing order's status in place.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.WebKDS.Models;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Services
{
    // Contract for creating and recalculating kitchen orders.
    public interface IOrderFactory
    {
        KitchenOrder CreateKitchenOrder(
            IKitchenOrder kitchenOrder,
            IReadOnlyList<IOrder> orders,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled,
            KitchenOrder cachedOrder = null
        );

        void RecalculateOrderStatus(KitchenOrder order, KdsScreenDto screen = null, IOrder baseOrder = null);
    }
}
