/*
 * Declares the calls a hub pushes to KDS screen clients: a list of updated screens and terminal
 * settings.
 */
using Brarovo.Front.Api.DigitalSignage.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces
{
    public interface IWebKDSScreenHubClient
    {
        Task WebKDSScreenUpdated(List<string> screenUpdated);
        Task WebKDSTerminalSettingsUpdated(ScreenListResponseDto terminalSettings, bool force = false);
    }
}
