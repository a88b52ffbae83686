/*
 * Carries a screen code, its active flag and a nullable queue active flag.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models
{
    public class ScreenActivityDto
    {
        public string ScreenCode{ get; set; }

        public bool Active { get; set; }

        public bool? QueueActive { get; set; }

    }
}
