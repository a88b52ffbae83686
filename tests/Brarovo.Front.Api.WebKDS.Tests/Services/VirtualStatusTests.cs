/*
 * Tests VirtualStatusService on its own, with SQLite storage and a dispatcher that throws, so
 * nothing here may send a change to the kitchen. A virtual status is kept for each order and
 * screen code. The tests cover when a status is first set, which orders wait to be synced, how a
 * delivered order is pulled forward, how statuses are restored after an undo, and how removed
 * orders are dropped. Calling Service() again builds a new service on the same storage, which
 * shows what was persisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Storage;
using Xunit;
using static Brarovo.Front.Api.Data.Kitchen.KitchenOrderProcessingStatus;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    public class VirtualStatusTests
    {
        private readonly KdsSqliteStorage _storage;

        public VirtualStatusTests()
        {
            TestHost.NewContext();
            _storage = new KdsSqliteStorage();
        }

        /// <summary>
        /// Dispatcher whose calls throw: if the service reached the kitchen, the test would fail.
        /// </summary>
        private sealed class NoDispatch : IKitchenOperationDispatcher
        {
            public bool ChangeItemsStatus(IKitchenOrder order, IReadOnlyList<IKitchenOrderCookingItem> cookingItems, IReadOnlyList<IKitchenOrderModifierItem> separateModifiers, KitchenOrderItemProcessingStatus newStatus, ICredentials credentials) => throw new NotSupportedException();
            public void SetOrderStatus(IKitchenOrder order, KitchenOrderProcessingStatus status, ICredentials credentials) => throw new NotSupportedException();
        }

        private VirtualStatusService Service() => new VirtualStatusService(_storage, new StatusMappingServiceV9(), new NoDispatch());

        private static OrderStatusPredicate Shows(KitchenOrderProcessingStatus show, KDSOrderKitchenIndependentStatus? bumpTo = null) =>
            new OrderStatusPredicate { ShowStatus = show, BumpToStatus = bumpTo };

        [Fact]
        public void AnOrderEntersAtItsShownStatusOrTheFirstPredicateAndOnlyOnce()
        {
            var service = Service();
            var predicates = new List<OrderStatusPredicate> { Shows(Packed), Shows(Processing, KDSOrderKitchenIndependentStatus.CookingCompleted) };
            Guid shown = Guid.NewGuid(), between = Guid.NewGuid(), early = Guid.NewGuid(), late = Guid.NewGuid(), unshown = Guid.NewGuid();

            // A real status that a predicate shows is taken as it is.
            Assert.Equal(Processing, service.InitializeIfNeeded(shown, "S", Processing, predicates));
            // No predicate shows Processed, yet the order enters at Packed, the status of the
            // first predicate.
            Assert.Equal(Packed, service.InitializeIfNeeded(between, "S", Processed, predicates));
            // For Idle and for Served no virtual status is set, and null is returned.
            Assert.Null(service.InitializeIfNeeded(early, "S", Idle, predicates));
            Assert.Null(service.InitializeIfNeeded(late, "S", Served, predicates));
            // With an empty predicate list nothing is set.
            Assert.Null(service.InitializeIfNeeded(late, "S", Processing, new List<OrderStatusPredicate>()));
            // Once set, a status is kept: a later call with Served still returns Processing.
            Assert.Equal(Processing, service.InitializeIfNeeded(shown, "S", Served, predicates));
            // Statuses belong to one screen code, so OTHER has none for this order.
            Assert.Null(service.GetVirtualStatus(shown, "OTHER"));

            service.SetVirtualStatus(unshown, "S", Idle);
            service.SetVirtualStatus(unshown, "OTHER", Packed);
            // For S the pending list holds between and unshown but not shown, and unshown's Packed
            // on OTHER does not affect S. Both sides are sorted so the comparison ignores order.
            Assert.Equal(new[] { between, unshown }.OrderBy(id => id), service.GetPendingSyncOrders("S", predicates).Select(p => p.orderId).OrderBy(id => id));

            // A new service over the same storage still knows between's Packed and that early has
            // nothing, so statuses are stored and not only held in memory.
            var restarted = Service();
            Assert.Equal(Packed, restarted.GetVirtualStatus(between, "S"));
            Assert.Null(restarted.GetVirtualStatus(early, "S"));
        }

        [Fact]
        public void DeliveredOrdersMoveToTheEndUndoneSpreadsRestoreAndRemovedOrdersAreDropped()
        {
            var service = Service();
            var predicates = new List<OrderStatusPredicate> { Shows(Idle, KDSOrderKitchenIndependentStatus.CookingStarted), Shows(Processing, KDSOrderKitchenIndependentStatus.CookingCompleted) };
            var delivered = PluginContext.Operations.AddOrUpdateOrder(new HostDeliveryOrder { DeliveryStatus = DeliveryStatus.Delivered });
            var onTheWay = PluginContext.Operations.AddOrUpdateOrder(new HostDeliveryOrder { DeliveryStatus = DeliveryStatus.OnWay });
            service.SetVirtualStatus(delivered.Id, "S", Idle);
            service.SetVirtualStatus(onTheWay.Id, "S", Idle);

            // The delivered order is pulled forward to Processed on the first call only. A second
            // call, or an order still on its way, returns false and changes nothing.
            Assert.True(service.TryPullForwardFromReal(delivered.Id, "S", delivered, predicates));
            Assert.Equal(Processed, service.GetVirtualStatus(delivered.Id, "S"));
            Assert.False(service.TryPullForwardFromReal(delivered.Id, "S", delivered, predicates));
            Assert.False(service.TryPullForwardFromReal(onTheWay.Id, "S", onTheWay, predicates));

            var order = delivered.Id;
            service.SetVirtualStatus(order, "X", Processing);
            service.SetVirtualStatus(order, "Y", Packed);
            service.SetVirtualStatus(order, "Z", Processing);
            // A restore applies only where the screen still holds AppliedStatus: X goes back to
            // Idle, Y (now Packed) is skipped, and Z's null previous status clears it.
            var restored = service.RestorePropagatedStatuses(order, new[]
            {
                new PropagatedStatusRestore { ScreenCode = "X", PreviousStatus = Idle, AppliedStatus = Processing },
                new PropagatedStatusRestore { ScreenCode = "Y", PreviousStatus = Idle, AppliedStatus = Processing },
                new PropagatedStatusRestore { ScreenCode = "Z", PreviousStatus = null, AppliedStatus = Processing }
            });
            Assert.Equal(new[] { "X", "Z" }, restored);
            Assert.Equal(new KitchenOrderProcessingStatus?[] { Idle, Packed, null }, new[] { "X", "Y", "Z" }.Select(s => service.GetVirtualStatus(order, s)));

            // Every order missing from the set is dropped, also for fresh services on the same
            // storage, while onTheWay keeps its Idle.
            service.ClearRemovedOrders(new HashSet<Guid> { onTheWay.Id });
            Assert.Null(service.GetVirtualStatus(order, "X"));
            Assert.Null(Service().GetVirtualStatus(order, "Y"));
            Assert.Equal(Idle, Service().GetVirtualStatus(onTheWay.Id, "S"));
        }
    }
}
