/*
 * Maps a view mode to its upper-case member name, for example ORDERS.
 */
namespace Brarovo.Front.Api.WebKDS.Models {
	public static class ScreenViewModeExtensions {
		public static string ToContractValue(this ScreenViewMode viewMode) {
			return viewMode.ToString().ToUpperInvariant();
		}
	}
}
