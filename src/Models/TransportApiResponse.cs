/*
 * Deserialization target for a settings response whose wire field names are fixed by the
 * JsonProperty attributes. The multi-workshop fields are nullable, so a missing field reads as
 * null and stays distinct from a zero or default value. Roles, queues, queue types and queue
 * groups are read through the attached converter into dictionaries keyed by Guid. Collections
 * start empty, so a field that is absent from the JSON leaves an empty collection rather than
 * null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models {
	public class TransportApiResponse {
		/// <summary>
		/// Each nullable field stays null when absent, except the keep-visible flag below, which is
		/// a plain bool and defaults to false.
		/// </summary>
		[JsonProperty("multiWorkshopProductionPlace")]
		public Guid? MultiWorkshopProductionPlace { get; set; }

		[JsonProperty("multiWorkshopSourceStatus")]
		public WebKitchenStatus? MultiWorkshopSourceStatus { get; set; }

		[JsonProperty("multiWorkshopTargetStatus")]
		public WebKitchenStatus? MultiWorkshopTargetStatus { get; set; }

		[JsonProperty("multiWorkshopConfirmations")]
		public int? MultiWorkshopConfirmations { get; set; }

		[JsonProperty("multiWorkshopKeepVisibleAfterBump")]
		public bool MultiWorkshopKeepVisibleAfterBump { get; set; }

		[JsonProperty("error")]
		public bool Error { get; set; }

		[JsonProperty("warning")]
		public bool Warning { get; set; }

		[JsonProperty("revision")]
		public long Revision { get; set; }

		[JsonProperty("formValidationError")]
		public bool FormValidationError { get; set; }

		[JsonProperty("headers")]
		public List<KdsHeaderDto> Headers { get; set; } = new List<KdsHeaderDto>();

		[JsonProperty("screens")]
		public List<KdsScreenDto> Screens { get; set; } = new List<KdsScreenDto>();

		/// <summary>
		/// Read through the converter; when the field is absent, the empty dictionary from the
		/// initializer remains.
		/// </summary>
		[JsonProperty("roles")]
		[JsonConverter(typeof(ArrayToDictionaryConverter<KdsRoleDto>))]
		public Dictionary<Guid, KdsRoleDto> Roles { get; set; } = new Dictionary<Guid, KdsRoleDto>();

		[JsonProperty("queues")]
		[JsonConverter(typeof(ArrayToDictionaryConverter<KdsQueueDto>))]
		public Dictionary<Guid, KdsQueueDto> Queues { get; set; } = new Dictionary<Guid, KdsQueueDto>();

		[JsonProperty("queueTypes")]
		[JsonConverter(typeof(ArrayToDictionaryConverter<KdsQueueTypeDto>))]
		public Dictionary<Guid, KdsQueueTypeDto> QueueTypes { get; set; } = new Dictionary<Guid, KdsQueueTypeDto>();

		[JsonProperty("queueGroups")]
		[JsonConverter(typeof(ArrayToDictionaryConverter<KdsQueueGroupDto>))]
		public Dictionary<Guid, KdsQueueGroupDto> QueueGroups { get; set; } = new Dictionary<Guid, KdsQueueGroupDto>();

		/// <summary>
		/// Nullable like the balancer minutes below, so an absent setting reads as null and not as
		/// false or zero.
		/// </summary>
		[JsonProperty("cookModeEnabled")]
		public bool? CookModeEnabled { get; set; }

		[JsonProperty("balancerMaxOrderLifetimeMinutes")]
		public int? BalancerMaxOrderLifetimeMinutes { get; set; }

		[JsonProperty("balancerFinishedRetentionMinutes")]
		public int? BalancerFinishedRetentionMinutes { get; set; }

		[JsonProperty("terminal")]
		public TerminalInfo Terminal { get; set; }
	}
}
