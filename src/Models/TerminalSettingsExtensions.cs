/*
 * Builds the light screen list response from stored terminal settings, keeping only each screen's
 * code and name.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Models
{
    public static class TerminalSettingsExtensions
    {
        /// <summary>
        /// Строит облегчённый ответ list=true из сохранённых терминальных настроек.
        /// </summary>
        public static ScreenListResponseDto ToScreenListResponse(this TerminalSettings settings)
        {
            // Null settings give revision 0 and an empty list, not the TerminalSettings default of
            // -2.
            var resp = new ScreenListResponseDto
            {
                Revision = settings?.Revision ?? 0,
                Screens = new List<ScreenListItemDto>()
            };
            if (settings?.Data?.Screens == null)
            {
                return resp;
            }
            foreach (var s in settings.Data.Screens)
            {
                // Screens without a code are left out of the list.
                if (string.IsNullOrEmpty(s.Code))
                {
                    continue;
                }
                resp.Screens.Add(new ScreenListItemDto { Code = s.Code, Name = s.Name });
            }
            return resp;
        }
    }
}
