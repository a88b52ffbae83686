/*
 * Request body with one flag, read from the JSON field "active".
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models {
	public class ToggleActiveRequest {
		[JsonProperty("active")]
		public bool Active { get; set; }
	}
}
