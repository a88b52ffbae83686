/*
 * Holds one order item row for the kitchen display together with its modifier rows. The Json
 * attributes split the members: those marked JsonIgnore (processing begin times, print time,
 * cooking status, bump targets, the source cooking item, the unfiltered modifier list and the sort
 * keys) stay server-side, while the rest are serialized, and MultiWorkshopProgress is left out
 * when it is null. AmountText and KitchenStatusName hold no state of their own and are recomputed
 * from Amount and KitchenStatus on every read. Both constructors start Modifiers as an empty list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Helpers;

namespace Brarovo.Front.Api.WebKDS.Models {

	public class KitchenOrderItem : IKitchenCookingEntry {

		public const int VipCourse = 0;

		/// <summary>
		/// Omitted from the JSON when null, so only rows that carry progress emit this field.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public MultiWorkshopProgress MultiWorkshopProgress { get; set; }

		public Guid Id { get; set; }

		public string ItemGuid { get; set; }

        public string Name { get; set; }

		public string Amount { get; set; }

		/// <summary>
		/// Computed on every read from Amount by the helper, so changing Amount changes this value
		/// too.
		/// </summary>
		public string AmountText { get => ModifierAmountHelper.CalculateAmountText(Amount); }

		public string SizeName { get; set; }

		public KDSItemKitchenStatus KitchenStatus { get; set; }

		/// <summary>
		/// Text form of KitchenStatus through ToString, recomputed on each read so it cannot drift
		/// from the enum value.
		/// </summary>
		public string KitchenStatusName { get => KitchenStatus.ToString(); }

		public string KitchenName { get; set; }

		public Guid? KitchenId { get; set; }

		public string Comment { get; set; }

		public string GuestName { get; set; }

		public bool Deleted { get; set; }

		public DateTime? ServeTime { get; set; }

		public TimeSpan? CookingTime { get; set; }

		public DateTime? EstimatedCookingBeginTime { get; set; }

		public DateTime? ProcessingCompleteTime { get; set; }

		[JsonIgnore]
		public DateTime? PrintTime { get; set; }

		[JsonIgnore]
		public DateTime? Processing1BeginTime { get; set; }

		[JsonIgnore]
		public DateTime? Processing2BeginTime { get; set; }

		[JsonIgnore]
		public DateTime? Processing3BeginTime { get; set; }

		[JsonIgnore]
		public DateTime? Processing4BeginTime { get; set; }

		[JsonIgnore]
		public WebKitchenStatus CookingStatus { get; set; }

		public bool WithWriteOff { get; set; }

		public bool? IsFinalState { get; set; }

		public bool IsReadOnly { get; set; }

		[JsonIgnore]
		public KitchenOrderItemProcessingStatus? BumpToProcessingStatus { get; set; }

		[JsonIgnore]
		public KDSItemKitchenStatus? BumpToKdsStatus { get; set; }

		public string CookingPlaceColor { get; set; }

		public bool IsSeparate { get; set; }

		public bool IsCookingStarted { get; set; }

		public int? Course { get; set; }

		public List<KitchenOrderModifier> Modifiers { get; set; }
		/// <summary>
		/// Not serialized; only Modifiers reaches the JSON output.
		/// </summary>
		[JsonIgnore]
		public List<KitchenOrderModifier> UnfilteredSeparateModifiers { get; set; }

		[JsonIgnore]
		public IKitchenOrderCookingItem SourceCookingItem { get; set; }

		[JsonIgnore]
		public int SortOrderRank { get; set; }

		[JsonIgnore]
		public string SortFastCode { get; set; }

		/// <summary>
		/// Starting with an empty list lets callers add modifiers without a null check.
		/// </summary>
		public KitchenOrderItem() {
			Modifiers = new List<KitchenOrderModifier>();
		}

		/// <summary>
		/// Name is required and a null throws ArgumentNullException; amount, size name and deleted
		/// are optional, and every property outside the parameters keeps its default.
		/// </summary>
		public KitchenOrderItem(Guid id, string name, KDSItemKitchenStatus kitchenStatus, string itemGuid, string amount = null, string sizeName = null, bool deleted = false) {
			Id = id;
			Name = name ?? throw new ArgumentNullException("name");
			KitchenStatus = kitchenStatus;
			ItemGuid = itemGuid;
			Amount = amount;
			SizeName = sizeName;
			Deleted = deleted;
			Modifiers = new List<KitchenOrderModifier>();
		}
	}

}
