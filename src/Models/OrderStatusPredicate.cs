/*
 * Pairs an order status to show with an optional status to bump to.
 */
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.WebKDS.Models {
	public class OrderStatusPredicate {
		public KitchenOrderProcessingStatus ShowStatus { get; set; }
		public KDSOrderKitchenIndependentStatus? BumpToStatus { get; set; }
	}
}
