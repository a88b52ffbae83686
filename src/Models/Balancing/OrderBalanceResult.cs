using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.WebKDS.Models.Balancing
{
    /// <summary>
    /// Результат балансировки для одного заказа.
    /// Хранит назначения: какой cooking_order_item_id попал в какую очередь.
    /// </summary>
    public class OrderBalanceResult
    {
        public Guid KitchenOrderId { get; set; }
        /// <summary>
        /// Taken in UTC when the result is constructed.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? FinishedAt { get; set; }
        public List<BalanceAssignment> Assignments { get; set; } = new List<BalanceAssignment>();

        /// <summary>
        /// Возвращает список новых items (тех, у которых нет assignment).
        /// </summary>
        public List<IKitchenOrderCookingItem> GetNewItems(IReadOnlyList<IKitchenOrderCookingItem> currentItems)
        {
            // Items match by Id only. One item may hold several assignments, and the set collapses
            // them. currentItems must not be null.
            var existingIds = new HashSet<Guid>(Assignments.Select(a => a.ItemId));
            var result = new List<IKitchenOrderCookingItem>();
            foreach (var item in currentItems)
            {
                if (!existingIds.Contains(item.Id))
                    result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Коды очередей, в которые назначен данный item.
        /// </summary>
        public HashSet<string> GetQueueCodes(Guid itemId)
        {
            // Ordinal comparison, matching the case-sensitive BalanceData.QueuesByCode. An
            // unassigned item gives an empty set.
            var codes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var a in Assignments)
            {
                if (a.ItemId == itemId)
                    codes.Add(a.QueueCode);
            }
            return codes;
        }
    }
}
