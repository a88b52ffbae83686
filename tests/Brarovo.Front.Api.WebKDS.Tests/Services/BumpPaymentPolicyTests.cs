/*
 * Tests for BumpPaymentPolicy: how it derives an order's payment status from host sums, when that
 * status blocks a bump, and how Apply locks an order and its rows for a screen built from JSON
 * with only a bumpUnpaidOrders property. Deleted rows and cancelled orders check which parts Apply
 * leaves unlocked.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Newtonsoft.Json;
using Xunit;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    public class BumpPaymentPolicyTests
    {
        private static KdsScreenDto Screen(bool bumpUnpaid) =>
            JsonConvert.DeserializeObject<KdsScreenDto>($"{{\"code\":\"S\",\"properties\":[{{\"code\":\"bumpUnpaidOrders\",\"value\":{(bumpUnpaid ? "true" : "false")}}}]}}");

        /// <summary>
        /// One live item with one live and one deleted modifier, plus a deleted item, so a test can
        /// check that Apply skips deleted rows.
        /// </summary>
        private static KitchenOrder Order(bool? isPaid, KDSOrderKitchenStatus status = KDSOrderKitchenStatus.New) => new KitchenOrder
        {
            IsPaid = isPaid,
            KitchenStatus = status,
            Items = new[]
            {
                new KitchenOrderItem { Modifiers = new List<KitchenOrderModifier> { new KitchenOrderModifier(), new KitchenOrderModifier { Deleted = true } } },
                new KitchenOrderItem { Deleted = true }
            }
        };

        [Fact]
        public void PaymentWithinACentCountsAndOnlyAScreenThatAllowsItBumpsUnpaid()
        {
            // 99.99 paid against 100 counts as paid, because payments within a cent are treated as
            // full. No order at all gives an unknown (null) status.
            Assert.True(BumpPaymentPolicy.GetPaymentStatus(new HostOrder { ResultSum = 100m, ProcessedPaymentsSum = 99.99m }));
            Assert.Null(BumpPaymentPolicy.GetPaymentStatus(null));

            // With the first flag false, an unknown payment blocks just as unpaid does. Being
            // paid, the first flag being true, or acknowledging a deletion each lift the block.
            Assert.True(BumpPaymentPolicy.IsBlocked(false, null));
            Assert.False(BumpPaymentPolicy.IsBlocked(false, true));
            Assert.False(BumpPaymentPolicy.IsBlocked(true, false));
            Assert.False(BumpPaymentPolicy.IsBlocked(false, false, acknowledgingDeletion: true));
        }

        [Fact]
        public void ABlockedOrderLocksItsLiveRowsButACancelledOneStaysActionable()
        {
            // On a screen that refuses unpaid bumps, the order, its course bump, the live item and
            // the live modifier are all locked, while the deleted modifier and the deleted item
            // stay untouched.
            var unpaid = Order(false);
            BumpPaymentPolicy.Apply(unpaid, Screen(false));
            Assert.True(unpaid.IsReadOnly);
            Assert.True(unpaid.IsCourseBumpReadOnly);
            Assert.True(unpaid.Items[0].IsReadOnly);
            Assert.Equal(new[] { true, false }, new[] { unpaid.Items[0].Modifiers[0].IsReadOnly, unpaid.Items[0].Modifiers[1].IsReadOnly });
            Assert.False(unpaid.Items[1].IsReadOnly);

            // A cancelled order keeps the order itself actionable but its course bump still
            // locked.
            var cancelled = Order(false, KDSOrderKitchenStatus.Cancelled);
            BumpPaymentPolicy.Apply(cancelled, Screen(false));
            Assert.False(cancelled.IsReadOnly);
            Assert.True(cancelled.IsCourseBumpReadOnly);

            // On a screen that allows unpaid bumps, Apply does not clear a read-only flag set
            // earlier, and it locks neither the course bump nor the items.
            var allowed = Order(null);
            allowed.IsReadOnly = true;
            BumpPaymentPolicy.Apply(allowed, Screen(true));
            Assert.True(allowed.IsReadOnly);
            Assert.False(allowed.IsCourseBumpReadOnly);
            Assert.False(allowed.Items[0].IsReadOnly);
        }
    }
}
