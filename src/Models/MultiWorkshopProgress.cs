namespace Brarovo.Front.Api.WebKDS.Models {
	/// <summary>
	/// Progress marker returned with an item that still waits for further
	/// confirmations, so the cook sees how many workshops have finished it.
	/// </summary>
	public sealed class MultiWorkshopProgress {
		/// <summary>
		/// The three values are always serialized together, because the whole object is omitted
		/// when null.
		/// </summary>
		public int RequiredConfirmations { get; set; }
		public int ConfirmedCount { get; set; }
		public bool ConfirmedByThisScreen { get; set; }
	}
}
