/*
 * Describes a screen list as code and name pairs plus a revision number; the list and both strings
 * start empty rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models
{
    public sealed class ScreenListItemDto
    {
        public string Code { get; set; } = "";

        public string Name { get; set; } = "";
    }

    public sealed class ScreenListResponseDto
    {
        public List<ScreenListItemDto> Screens { get; set; } = new List<ScreenListItemDto>();

        public long Revision { get; set; }
    }
}
