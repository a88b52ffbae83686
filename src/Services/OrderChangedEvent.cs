using System;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Handling gate for KitchenOrderCookingService.OnOrderChanged: skips null and deleted orders, drops repeated change notifications of an unchanged order.
    /// </summary>
    internal sealed class OrderChangedEventGate
    {
        private readonly OrderChangeDeduplicator _deduplicator;

        public OrderChangedEventGate(OrderChangeDeduplicator deduplicator = null)
        {
            _deduplicator = deduplicator ?? new OrderChangeDeduplicator();
        }

        /// <summary>
        /// Returns null when the event should be forwarded; otherwise the reason why it is skipped.
        /// </summary>
        public OrderChangeSkipReason? GetSkipReason(IOrder order)
        {
            if (order == null)
            {
                return OrderChangeSkipReason.NullOrder;
            }

            // A deleted order's signature is forgotten so a later notification with the same id is
            // treated as first seen.
            if (order.Status == OrderStatus.Deleted)
            {
                _deduplicator.Forget(order.Id);
                return OrderChangeSkipReason.Deleted;
            }

            var signature = OrderChangeSignature.Build(order);
            if (string.IsNullOrEmpty(signature))
            {
                // Signature could not be built: forward the event, but forget any previously seen
                // signature so the next notification is never compared against a stale entry.
                _deduplicator.Forget(order.Id);
                return null;
            }

            // TryAccept both checks and stores, so each forwarded signature becomes the baseline
            // for the next notification.
            return _deduplicator.TryAccept(order.Id, signature)
                ? (OrderChangeSkipReason?)null
                : OrderChangeSkipReason.Duplicate;
        }

        public void Reset()
        {
            _deduplicator.Clear();
        }
    }

    internal static class OrderChangeSkipReasonExtensions
    {
        public static string ToLogValue(this OrderChangeSkipReason reason)
        {
            switch (reason)
            {
                case OrderChangeSkipReason.NullOrder:
                    return "null-order";
                case OrderChangeSkipReason.Deleted:
                    return "deleted";
                case OrderChangeSkipReason.Duplicate:
                    return "duplicate";
                default:
                    // Fallback for values added to the enum later: lower-cased enum name.
                    return reason.ToString().ToLowerInvariant();
            }
        }
    }
}
