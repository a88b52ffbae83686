/*
 * Serves KDS screen connections in real time: a screen's Subscribe call gets the current terminal
 * settings pushed back to that caller. The settings object comes in through the constructor and is
 * read on each call; connecting and disconnecting are only logged. LogRequest is a separate
 * payload of level, data and optional time.
 */
using System;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.WebKDS.Models;
using System.Threading.Tasks;
using Brarovo.Front.Api.WebKDS.Hubs.Interfaces;

namespace Brarovo.Front.Api.WebKDS.Hubs
{
    public class LogRequest
    {
        public string Level { get; set; }
        public object Data { get; set; }
        public DateTime? Time { get; set; }

        /// <summary>
        /// Returns true when the log entry level is "error" (case-insensitive).
        /// </summary>
        public bool IsError()
        {
            // A null level yields false; trimming and lower-casing first means " Error " also
            // counts as an error.
            return Level?.Trim().ToLower() == "error";
        }
    }

    /// <summary>
    /// Hub for WebKDS screen connections.
    /// Handles real-time updates for KDS screens.
    /// </summary>
    public class WebKDSScreenHub : Hub<IWebKDSScreenHubClient>
    {
        private readonly TerminalSettings terminalSettings;

        public WebKDSScreenHub(TerminalSettings terminalSettings)
        {
            this.terminalSettings = terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
        }

        public async Task Subscribe()
        {
            PluginContext.Log.Info("Subscribe called");
            // Replies only to the calling connection, with force false, so other screens receive
            // nothing from a subscribe.
            await Clients.Caller.WebKDSTerminalSettingsUpdated(terminalSettings.ToScreenListResponse(), false);
            PluginContext.Log.Info("Clients called");
        }

        public override async Task OnConnectedAsync()
        {
            PluginContext.Log.Info("OnConnectedAsync called");
        }

        public override async Task OnDisconnectedAsync(Exception ex)
        {
            // ex is null when the client closed the connection normally.
            PluginContext.Log.Info($"OnDisconnectedAsync called. Exception: {ex}");
        }
    }
}
