/*
 * Enqueue and ReplaceWithPreSorted both return the list they are given, as the same instance and
 * in the same order. Clear does nothing, so no queue state is kept per screen.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    public class QueueManager
    {
        public List<KitchenOrder> Enqueue(string screenCode, List<KitchenOrder> sortedOrders, IOrderComparator comparator)
        {
            return sortedOrders;
        }

        public List<KitchenOrder> ReplaceWithPreSorted(string screenCode, List<KitchenOrder> sortedOrders)
        {
            return sortedOrders;
        }

        public void Clear(string screenCode)
        {
        }
    }
}
