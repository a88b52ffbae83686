/*
 * Records a queue's active flag, when it last changed, and its sync flag.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Models {
	public class QueueActivityRecord {
		public string QueueGuid { get; set; }
		public bool Active { get; set; }
		public DateTime ActiveChangedAt { get; set; }
		public bool IsSynced { get; set; }
	}
}
