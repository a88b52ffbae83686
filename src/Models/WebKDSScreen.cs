/*
 * Payload for one screen: orders, dish references, indicators and a version; Dishes starts empty,
 * while Orders and Indicators stay null until set.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models {

	public class WebKDSScreen {
		public List<KitchenOrder> Orders { get; set; }

		[JsonProperty("dishes")]
		public List<KitchenDishReference> Dishes { get; set; } = new List<KitchenDishReference>();

		[JsonProperty("indicators")]
		public KitchenIndicatorsDto Indicators { get; set; }

		public ulong Version { get; set; }
	}

}
