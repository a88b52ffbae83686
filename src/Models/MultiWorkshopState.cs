using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.WebKDS.Models {
	/// <summary>
	/// Coordination state of one multi-workshop rule boundary.
	/// </summary>
	public sealed class MultiWorkshopState {
		public string Boundary { get; set; }

		/// <summary>Observed items keyed by item key.</summary>
		public Dictionary<string, MultiWorkshopItemState> Items { get; set; } = new Dictionary<string, MultiWorkshopItemState>();

		/// <summary>Recorded user actions.</summary>
		public List<MultiWorkshopActionRecord> Actions { get; set; } = new List<MultiWorkshopActionRecord>();
	}

	/// <summary>Coordination state of one order item (or one of its modifiers).</summary>
	public sealed class MultiWorkshopItemState {
		/// <summary>Identity of the current observation of the item.</summary>
		public Guid Generation { get; set; } = Guid.NewGuid();

		/// <summary>
		/// OrderId, ItemId and IsModifier together let a modifier and a dish with the same id be
		/// told apart.
		/// </summary>
		public Guid OrderId { get; set; }
		public Guid ItemId { get; set; }
		public bool IsModifier { get; set; }

		/// <summary>Screens that confirmed the item.</summary>
		public HashSet<string> Screens { get; set; } = new HashSet<string>(StringComparer.Ordinal);

		public List<KitchenOrderItemProcessingStatus> OwnStatuses { get; set; } = new List<KitchenOrderItemProcessingStatus>();

		public bool Closed { get; set; }
		public bool Invalidated { get; set; }
		public string OverrideScreen { get; set; }

		public KitchenOrderItemProcessingStatus ExpectedStatus { get; set; }

		/// <summary>
		/// Null means no status change is waiting for this item.
		/// </summary>
		public KitchenOrderItemProcessingStatus? PendingStatus { get; set; }

		public int LastObservedRevision { get; set; }
	}

	/// <summary>One user action and its per-item effects.</summary>
	public sealed class MultiWorkshopActionRecord {
		/// <summary>
		/// A new Guid is assigned on each construction. If deserialized JSON lacks Id, every load
		/// gets a different value; Generation above behaves the same way.
		/// </summary>
		public Guid Id { get; set; } = Guid.NewGuid();
		public Guid OrderId { get; set; }
		public string ScreenCode { get; set; }
		public string RequestKey { get; set; }

		/// <summary>
		/// Starts as an empty list, so it is never null unless it is set to null.
		/// </summary>
		public List<MultiWorkshopEffect> Effects { get; set; } = new List<MultiWorkshopEffect>();

		public bool Undone { get; set; }
		public bool Completed { get; set; }
		public bool UndoPending { get; set; }
		public bool Delegated { get; set; }

		public bool UseOrdinaryUndo { get; set; }
	}

	/// <summary>One per-item transition of a user action.</summary>
	public sealed class MultiWorkshopEffect {
		/// <summary>
		/// ItemKey plus Generation tie the effect to one observation of the item. When the item
		/// state gets a new Generation, the values no longer match.
		/// </summary>
		public string ItemKey { get; set; }

		/// <summary>Item observation generation valid when the effect was created.</summary>
		public Guid Generation { get; set; }

		public Guid ItemId { get; set; }
		public bool IsModifier { get; set; }
		public bool Confirmation { get; set; }
		public bool Override { get; set; }
		/// <summary>
		/// FromStatus and ToStatus record both ends of the single transition this effect made.
		/// </summary>
		public KitchenOrderItemProcessingStatus FromStatus { get; set; }
		public KitchenOrderItemProcessingStatus ToStatus { get; set; }
	}
}
