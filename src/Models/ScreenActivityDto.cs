/*
 * Carries a screen code, its active flag and an optional queue flag.
 */
namespace Brarovo.Front.Api.WebKDS.Models {
	public class ScreenActivityDto {
		public string ScreenCode { get; set; }
		public bool Active { get; set; }
		public bool? QueueActive { get; set; }
	}
}
