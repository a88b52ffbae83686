/*
 * Request body holding a single flag, read and written as JSON "active".
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models
{
    public class ToggleActiveRequest
    {
        [JsonProperty("active")]
        public bool Active { get; set; }
    }
}
