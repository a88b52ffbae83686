/*
 * Holds one modifier row for the kitchen display. It shares most of the item row's fields but has
 * no nested modifiers, comment, guest name, course or bump targets. ModifierState is derived from
 * Deleted and the status read through SourceModifierItem: a deleted row whose source is null reads
 * Idle and so reports CancelledBeforeCooking, while a deleted row whose source status is past Idle
 * reports Cancelled. JsonIgnore keeps timing, status, source and sort members off the wire, and
 * MultiWorkshopProgress is left out when it is null.
 */
using System;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Helpers;

namespace Brarovo.Front.Api.WebKDS.Models {

	public class KitchenOrderModifier : IKitchenCookingEntry {

		/// <summary>
		/// Left out of the JSON when null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public MultiWorkshopProgress MultiWorkshopProgress { get; set; }

		public Guid Id { get; set; }

		public string ItemGuid { get; set; }

		public string Name { get; set; }

		public string Amount { get; set; }

		/// <summary>
		/// Recomputed from Amount on every read.
		/// </summary>
		public string AmountText { get => ModifierAmountHelper.CalculateAmountText(Amount); }

		public string SizeName { get; set; }

		public KDSItemKitchenStatus KitchenStatus { get; set; }

		public string KitchenStatusName { get => KitchenStatus.ToString(); }

		public string KitchenName { get; set; }

		public Guid? KitchenId { get; set; }

		public bool Deleted { get; set; }

		public DateTime? ServeTime { get; set; }

		public TimeSpan? CookingTime { get; set; }

		public DateTime? EstimatedCookingBeginTime { get; set; }

		public DateTime? ProcessingCompleteTime { get; set; }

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

		[JsonIgnore]
		public DateTime? PrintTime { get; set; }

		public bool WithWriteOff { get; set; }

		public bool? IsFinalState { get; set; }

		public string CookingPlaceColor { get; set; }

		public bool IsSeparate { get; set; }

		public bool IsReadOnly { get; set; }

		/// <summary>
		/// ProcessingStatus and ModifierState read through this reference on every access, so
		/// replacing it changes both values.
		/// </summary>
		[JsonIgnore]
		public IKitchenOrderModifierItem SourceModifierItem { get; set; }

		/// <summary>
		/// The host status of the modifier when this row was built; Idle without kitchen data.
		/// </summary>
		[JsonIgnore]
		public KitchenOrderItemProcessingStatus ProcessingStatus => SourceModifierItem?.ProcessingStatus ?? KitchenOrderItemProcessingStatus.Idle;

		/// <summary>
		/// A deleted modifier is cancelled before cooking while it was still Idle, otherwise
		/// cancelled.
		/// </summary>
		[JsonIgnore]
		public KitchenOrderModifierState ModifierState => !Deleted
			? KitchenOrderModifierState.Active
			: ProcessingStatus == KitchenOrderItemProcessingStatus.Idle
				? KitchenOrderModifierState.CancelledBeforeCooking
				: KitchenOrderModifierState.Cancelled;

		[JsonIgnore]
		public int SortOrderRank { get; set; }

		[JsonIgnore]
		public string SortFastCode { get; set; }

		/// <summary>
		/// Leaves Name and every other property at its default; unlike the item row, there is no
		/// list to create.
		/// </summary>
		public KitchenOrderModifier() {
		}

		/// <summary>
		/// A null name throws ArgumentNullException; properties outside the parameters keep their
		/// defaults.
		/// </summary>
		public KitchenOrderModifier(Guid id, string name, KDSItemKitchenStatus kitchenStatus, string itemGuid, string amount = null, string sizeName = null, bool deleted = false) {
			Id = id;
			Name = name ?? throw new ArgumentNullException("name");
			KitchenStatus = kitchenStatus;
			ItemGuid = itemGuid;
			Amount = amount;
			SizeName = sizeName;
			Deleted = deleted;
		}
	}

}
