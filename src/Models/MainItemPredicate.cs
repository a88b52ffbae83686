/*
 * Screen filter entry: a production place, the status shown there and an optional bump status,
 * with names.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Models {
	public class MainItemPredicate {
		public Guid ProductionPlace { get; set; }
		public WebKitchenStatus ShowStatus { get; set; }
		public WebKitchenStatus? BumpToStatus { get; set; }
		public string ShowStatusName { get; set; }
		public string BumpToStatusName { get; set; }
	}
}
