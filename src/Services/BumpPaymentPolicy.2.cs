/*
 * Decides whether orders may be bumped on a kitchen screen while unpaid, and marks the order, its
 * items and its modifiers read-only to match. An order counts as paid when processed payments
 * reach its result sum within one hundredth. An unknown payment status counts as unpaid.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    internal static class BumpPaymentPolicy
    {
        public static bool IsBlocked(bool allowUnpaid, bool? isPaid, bool acknowledgingDeletion = false)
        {
            // Blocked only when no deletion is being acknowledged, the screen forbids unpaid
            // bumps, and the order is not known to be paid.
            return !acknowledgingDeletion && !allowUnpaid && !(isPaid ?? false);
        }

        public static bool? GetPaymentStatus(IOrder order)
        {
            return order == null
                ? (bool?)null
                : order.ProcessedPaymentsSum >= order.ResultSum - 0.01m;
        }

        public static void Apply(KitchenOrder order, KdsScreenDto screen)
        {
            bool blocked = IsBlocked(screen?.BumpUnpaidOrders ?? false, order.IsPaid);
            order.IsCourseBumpReadOnly = blocked || (screen?.HasOrderStatusPredicates ?? false);
            // A cancelled order stays bumpable even when it is not paid.
            order.IsReadOnly |= IsBlocked(screen?.BumpUnpaidOrders ?? false, order.IsPaid, order.KitchenStatus == KDSOrderKitchenStatus.Cancelled);
            // Unblocked orders keep the read-only flags already set on their items and modifiers;
            // only a block forces them on.
            if (!blocked)
            {
                return;
            }

            foreach (KitchenOrderItem item in order.Items ?? System.Array.Empty<KitchenOrderItem>())
            {
                if (!item.Deleted)
                {
                    item.IsReadOnly = true;
                }

                foreach (KitchenOrderModifier modifier in item.Modifiers ?? new System.Collections.Generic.List<KitchenOrderModifier>())
                {
                    if (!modifier.Deleted)
                    {
                        modifier.IsReadOnly = true;
                    }
                }
            }
        }
    }
}
