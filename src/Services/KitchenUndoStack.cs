using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Status of a screen changed by a propagated bump, with the previous value needed to restore it.
    /// </summary>
    public sealed class PropagatedStatusRestore
    {
        public string ScreenCode { get; set; }

        public KitchenOrderProcessingStatus? PreviousStatus { get; set; }

        public KitchenOrderProcessingStatus AppliedStatus { get; set; }
    }

    /// <summary>
    /// Status change of a single item or modifier made by a bump.
    /// </summary>
    public sealed class AutoBumpChange
    {
        public Guid Id { get; set; }

        public KitchenOrderItemProcessingStatus FromStatus { get; set; }

        public KitchenOrderItemProcessingStatus ToStatus { get; set; }
    }

    /// <summary>
    /// Snapshot needed to undo a single last bump action of one order on one screen (including propagated bumps of a cooking place).
    /// </summary>
    public sealed class OrderBumpUndoRecord
    {
        public List<AutoBumpChange> Items { get; } = new List<AutoBumpChange>();

        public List<AutoBumpChange> Modifiers { get; } = new List<AutoBumpChange>();

        public KitchenOrderProcessingStatus? ManualStatusBefore { get; set; }

        public KitchenOrderProcessingStatus? ManualStatusAfter { get; set; }

        public List<PropagatedStatusRestore> PropagatedStatuses { get; } = new List<PropagatedStatusRestore>();

        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Not-yet-undone bump records keyed by (orderId, screenCode) with bounded per-key depth and age.
    /// </summary>
    public sealed class OrderBumpUndoRegistry
    {
        /// <summary>
        /// Each (order, screen) keeps at most 5 undo steps; older ones are dropped first.
        /// </summary>
        private const int MaxRecordsPerOrderScreen = 5;

        /// <summary>
        /// Whole (order, screen) stacks are discarded once their newest record is over 2 hours old.
        /// </summary>
        private static readonly TimeSpan RecordTtl = TimeSpan.FromHours(2);

        private readonly object _sync = new object();
        /// <summary>
        /// Key is (order id, screen code); the list is ordered oldest first, newest last.
        /// </summary>
        private readonly Dictionary<(Guid OrderId, string ScreenCode), LinkedList<OrderBumpUndoRecord>> _records =
            new Dictionary<(Guid, string), LinkedList<OrderBumpUndoRecord>>();

        public void Register(Guid orderId, string screenCode, OrderBumpUndoRecord record)
        {
            // Records with no screen code are silently ignored, so they can never be undone.
            if (string.IsNullOrEmpty(screenCode) || record == null)
            {
                return;
            }

            lock (_sync)
            {
                // Expired stacks are only pruned here, so a stale stack stays in memory until the
                // next Register call.
                PruneExpired();
                if (!_records.TryGetValue((orderId, screenCode), out var queue))
                {
                    queue = new LinkedList<OrderBumpUndoRecord>();
                    _records[(orderId, screenCode)] = queue;
                }

                queue.AddLast(record);
                // Trims from the front: with 5 records stored, a sixth removes the oldest.
                while (queue.Count > MaxRecordsPerOrderScreen)
                {
                    queue.RemoveFirst();
                }
            }
        }

        /// <summary>
        /// Removes and returns the last (not yet undone) record of the order on the screen, or null when absent.
        /// </summary>
        public OrderBumpUndoRecord TakeLast(Guid orderId, string screenCode)
        {
            if (string.IsNullOrEmpty(screenCode))
            {
                return null;
            }

            lock (_sync)
            {
                // TakeLast does not check the TTL: a record older than 2 hours is still returned
                // if no Register has pruned it.
                if (!_records.TryGetValue((orderId, screenCode), out var queue) || queue.Last == null)
                {
                    return null;
                }

                var record = queue.Last.Value;
                queue.RemoveLast();
                // Empty stacks are removed so the dictionary only holds keys with pending undo
                // records.
                if (queue.Count == 0)
                {
                    _records.Remove((orderId, screenCode));
                }

                return record;
            }
        }

        private void PruneExpired()
        {
            // Must be called while holding _sync.
            foreach (var key in _records
                         .Where(kvp => kvp.Value.Last == null ||
                                       DateTime.UtcNow - kvp.Value.Last.Value.CreatedUtc > RecordTtl)
                         .Select(kvp => kvp.Key)
                         .ToList())
            {
                _records.Remove(key);
            }
        }
    }
}
