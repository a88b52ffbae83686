using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models {
	/// <summary>
	/// Multi-workshop cooperation rule built from the KDS settings.
	/// </summary>
	public sealed class MultiWorkshopRule {
		public Guid ProductionPlace { get; set; }
		public WebKitchenStatus SourceStatus { get; set; }
		public WebKitchenStatus TargetStatus { get; set; }
		public int Confirmations { get; set; }
		public bool KeepVisibleAfterBump { get; set; }

		/// <summary>
		/// Guid "N" format has no hyphens, so a rule moving status 2 to status 3 gives "&lt;32 hex
		/// digits&gt;/2/3".
		/// </summary>
		[JsonIgnore]
		public string Boundary => string.Format("{0:N}/{1}/{2}", ProductionPlace, (int)SourceStatus, (int)TargetStatus);

		/// <summary>Builds the rule only when the linked settings are complete and valid.</summary>
		public static MultiWorkshopRule FromSettings(KdsSettingsData settings) {
			// Returns no rule if any field is missing, a status is undefined, both statuses are
			// equal, or fewer than two confirmations are required.
			if(settings == null || !settings.MultiWorkshopProductionPlace.HasValue
					|| settings.MultiWorkshopProductionPlace.Value == Guid.Empty
					|| !settings.MultiWorkshopSourceStatus.HasValue
					|| !settings.MultiWorkshopTargetStatus.HasValue
					|| !Enum.IsDefined(typeof(WebKitchenStatus), settings.MultiWorkshopSourceStatus.Value)
					|| !Enum.IsDefined(typeof(WebKitchenStatus), settings.MultiWorkshopTargetStatus.Value)
					|| settings.MultiWorkshopSourceStatus.Value == settings.MultiWorkshopTargetStatus.Value
					|| settings.MultiWorkshopConfirmations.GetValueOrDefault() <= 1) {
				return null;
			}
			// Reading Confirmations.Value cannot throw here, because a null count was read above
			// as 0 and rejected.
			var rule = new MultiWorkshopRule {
				ProductionPlace = settings.MultiWorkshopProductionPlace.Value,
				SourceStatus = settings.MultiWorkshopSourceStatus.Value,
				TargetStatus = settings.MultiWorkshopTargetStatus.Value,
				Confirmations = settings.MultiWorkshopConfirmations.Value,
				KeepVisibleAfterBump = settings.MultiWorkshopKeepVisibleAfterBump
			};
			// The rule is not applied when a participating screen also restricts by order statuses.
			if(settings.Screens?.Any(s => rule.Participates(s) && s.HasOrderStatusPredicates) == true) {
				return null;
			}
			return rule;
		}

		/// <summary>Whether the supplied screen shows its source status into its target.</summary>
		public bool Participates(KdsScreenDto screen) {
			// A null screen or null predicate list means the screen does not participate. A null
			// BumpToStatus never equals TargetStatus.
			return screen?.MainItemPredicates?.Any(p =>
				p.ProductionPlace == ProductionPlace
				&& p.ShowStatus == SourceStatus
				&& p.BumpToStatus == TargetStatus) == true;
		}
	}
}
