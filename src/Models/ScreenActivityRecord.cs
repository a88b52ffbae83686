/*
 * Records a screen's active flag with its identifiers, the time of the last change and a sync
 * flag.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Models {
	public class ScreenActivityRecord {
		public string ScreenGuid { get; set; }
		public string ScreenCode { get; set; }
		public bool Active { get; set; }
		public DateTime ActiveChangedAt { get; set; }
		public bool IsSynced { get; set; }
	}
}
