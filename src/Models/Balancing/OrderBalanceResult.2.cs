using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Models.Balancing
{
    /// <summary>
    /// Результат распределения позиций одного заказа.
    /// Кешируется в <see cref="IOrderBalancer"/> по KitchenOrderId.
    /// </summary>
    public class OrderBalanceResult
    {
        /// <summary>KitchenOrderId KDS-заказа, к которому относятся назначения</summary>
        public Guid KitchenOrderId { get; set; }

        /// <summary>Список назначений: каждый cooking item → кухня + контекст очереди</summary>
        public List<BalanceAssignment> Assignments { get; set; } = new List<BalanceAssignment>();

        /// <summary>Время распределения заказа</summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>Время завершения заказа</summary>
        public DateTime? FinishedAt { get; set; }

        /// <summary>
        /// Возвращает позиции, для которых ещё нет назначений.
        /// </summary>
        public List<IKitchenOrderCookingItem> GetNewItems(IReadOnlyList<IKitchenOrderCookingItem> currentItems)
        {
            // Items are compared only by Id; an item that already has any assignment is not
            // returned again.
            var existingIds = new HashSet<Guid>(Assignments.Select(a => a.ItemId));
            return currentItems.Where(i => !existingIds.Contains(i.Id)).ToList();
        }

        /// <summary>
        /// Возвращает коды очередей, в которые назначена позиция.
        /// </summary>
        public HashSet<string> GetQueueCodes(Guid itemId)
        {
            // An item can have several assignments, one per queue; the codes are collected into a
            // set, so duplicates collapse. An item with none gives an empty set.
            var codes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var assignment in Assignments)
            {
                if (assignment.ItemId == itemId)
                    codes.Add(assignment.QueueCode);
            }
            return codes;
        }
    }
}
