/*
 * Plain data holder linking an item and a cooking place to queue identifiers, with finished and
 * active flags; DishCount starts at 1.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Models.Balancing {
	public class BalanceAssignment {
		public Guid ItemId { get; set; }
		public Guid CookingPlaceId { get; set; }
		public string QueueTypeId { get; set; }
		public string QueueCode { get; set; }
		public string QueueName { get; set; }
		public string QueueId { get; set; }
		public bool IsFinished { get; set; }
		public int DishCount { get; set; } = 1;
		public bool IsActive { get; set; }
	}
}
