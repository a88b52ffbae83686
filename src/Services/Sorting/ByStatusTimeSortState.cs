/*
 * Keeps a status group and an optional transition time for each order id in a plain dictionary. It
 * supports lookup, overwrite, removal and pruning to a given set of visible orders.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    public class ByStatusTimeSortState : IOrderSortState
    {
        private readonly Dictionary<Guid, (WebKitchenStatus StatusGroup, DateTime? TransitionTime)> _state =
            new Dictionary<Guid, (WebKitchenStatus, DateTime?)>();

        public bool TryGetValue(Guid orderId, out (WebKitchenStatus StatusGroup, DateTime? TransitionTime) value)
        {
            return _state.TryGetValue(orderId, out value);
        }

        public void AddOrUpdate(Guid orderId, WebKitchenStatus statusGroup, DateTime? transitionTime)
        {
            _state[orderId] = (statusGroup, transitionTime);
        }

        public bool Remove(Guid orderId)
        {
            return _state.Remove(orderId);
        }

        /// <summary>
        /// Orders missing from visibleOrderIds are removed, so an empty set clears everything.
        /// </summary>
        public void RetainOrders(ISet<Guid> visibleOrderIds)
        {
            // Keys are copied first because removing from a Dictionary while enumerating its keys
            // throws.
            foreach (var orderId in new List<Guid>(_state.Keys))
            {
                if (!visibleOrderIds.Contains(orderId))
                {
                    _state.Remove(orderId);
                }
            }
        }

        public void Clear()
        {
            _state.Clear();
        }

        public int Count => _state.Count;
    }
}
