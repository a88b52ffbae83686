using Brarovo.Front.Api.WebKDS.Models;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Services
{
    // Contract for pure order visibility filtering against screen criteria.
    public interface IOrderFilterService
    {
        /// <param name="orders">Orders to filter.</param>
        /// <param name="filter">Station filter predicate.</param>
        /// <param name="getQueueCode">Extracts queue code from an order, or null if unavailable.</param>
        /// <param name="getOrderTypeName">Extracts order type name, or null if unavailable.</param>
        /// <param name="getOrderSource">Extracts order source, or null if unavailable.</param>
        /// <param name="displayEmptyOrdersFallback"> 
        /// Controls the fallback for sparse screens that had empty units removed:
        /// when true, non-owner orders are rejected unless shared item screening replaces unit screening.
        /// </param>
        /// <param name="screen">The screen being evaluated. Used to detect aggregate workflow screens.</param>
        IEnumerable<KitchenOrder> Apply(
            IEnumerable<KitchenOrder> orders,
            ScreenFilterSettings filter,
            Func<KitchenOrder, string> getQueueCode = null,
            Func<KitchenOrder, string> getOrderTypeName = null,
            Func<KitchenOrder, string> getOrderSource = null,
            bool displayEmptyOrdersFallback = true,
            KdsScreenDto screen = null
        );
    }
}
