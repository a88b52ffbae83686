/*
 * Screen list response: code and name pairs that default to empty strings, plus a revision number.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Models {
	public sealed class ScreenListItemDto {
		public string Code { get; set; } = "";
		public string Name { get; set; } = "";
	}

	public sealed class ScreenListResponseDto {
		public List<ScreenListItemDto> Screens { get; set; } = new List<ScreenListItemDto>();
		public long Revision { get; set; }
	}
}
