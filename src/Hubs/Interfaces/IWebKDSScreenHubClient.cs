/*
 * Calls a server can make on connected WebKDS screen clients: lists of changed screen codes,
 * terminal settings with an optional force flag, and screen activity lists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Hubs.Interfaces
{
    public interface IWebKDSScreenHubClient
    {
        Task WebKDSScreenUpdated(List<string> screenUpdated);
        Task WebKDSTerminalSettingsUpdated(ScreenListResponseDto terminalSettings, bool force = false);
        Task ScreenActivityUpdated(List<ScreenActivityDto> screenActivities);
    }
}
