/*
 * Decides whether an unpaid order may be bumped on a screen, and applies that decision by marking
 * the order, its live items and their live modifiers read-only.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Bump policy for unpaid orders. The caller contributes the explicit screen
    /// capability.
    /// </summary>
    internal static class BumpPaymentPolicy
    {
        public static bool IsBlocked(bool allowUnpaid, bool? isPaid, bool acknowledgingDeletion = false)
        {
            // Blocks only when no deletion is being acknowledged, the screen does not allow unpaid
            // bumps, and payment is not confirmed. Unknown payment (null) counts as unpaid.
            return !acknowledgingDeletion && !allowUnpaid && isPaid != true;
        }

        public static bool? GetPaymentStatus(IOrder order)
        {
            // A null order gives null, which IsBlocked treats as unpaid. Otherwise the order is
            // paid once processed payments reach the result sum minus the tolerance.
            return order == null ? (bool?)null : order.ProcessedPaymentsSum >= order.ResultSum - OrderPaymentConstants.PaidAmountTolerance;
        }

        public static void Apply(KitchenOrder order, KdsScreenDto screen)
        {
            var blocked = IsBlocked(screen?.BumpUnpaidOrders == true, order.IsPaid);
            order.IsCourseBumpReadOnly = blocked
                || screen?.HasOrderStatusPredicates == true;
            // Cancelled orders pass acknowledgingDeletion, so this line never locks them. The |=
            // keeps any read-only flag that was set earlier.
            order.IsReadOnly |= IsBlocked(
                screen?.BumpUnpaidOrders == true,
                order.IsPaid,
                order.KitchenStatus == KDSOrderKitchenStatus.Cancelled);
            if (!blocked)
            {
                return;
            }

            // Deleted items and modifiers keep their own flags, and null collections count as
            // empty. Modifiers under a deleted item are still locked.
            foreach (var item in order.Items ?? Array.Empty<KitchenOrderItem>())
            {
                if (!item.Deleted)
                {
                    item.IsReadOnly = true;
                }

                foreach (var modifier in item.Modifiers ?? new List<KitchenOrderModifier>())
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
