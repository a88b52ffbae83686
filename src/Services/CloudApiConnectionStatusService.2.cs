/*
 * Tracks whether the plugin's link to Cloud API is up. The constructor subscribes once to the
 * external notification stream named "CloudApiConnectionStatus", and each message that arrives
 * sets IsAlive. A status change is logged only when the text differs from the previous message.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Следит за состоянием соединения плагина с CloudAPI.
    /// </summary>
    public class CloudApiConnectionStatusService
    {
        /// <summary>
        /// Stays false, the bool default, until an "Alive" message arrives.
        /// </summary>
        public bool IsAlive { get; private set; }
        /// <summary>
        /// Holds the previous message text only to detect changes; it starts as null, so the first
        /// message always counts as a change.
        /// </summary>
        private string _lastStatus;

        public CloudApiConnectionStatusService()
        {
            PluginContext.Operations
                .GetExternalNotificationSubscription("CloudApiConnectionStatus")
                .Subscribe(OnExternalNotificationSubscription);
        }

        private void OnExternalNotificationSubscription(string message)
        {
            // The new message is stored before the switch, so unknown texts also become the
            // baseline for the next comparison.
            var prevStatus = _lastStatus;
            _lastStatus = message;
            // Example: "Alive" followed by "Alive" logs the change once; a following "Inactive"
            // logs again.
            var wasChanged = prevStatus != message;

            switch (message)
            {
                case "Alive":
                    IsAlive = true;
                    break;
                case "Inactive":
                    IsAlive = false;
                    break;
                // Any other text, including null, is logged as an error and treated as not alive.
                default:
                    PluginContext.Log.Error($"Unknown Cloud API connection status: \"{message}\".");
                    IsAlive = false;
                    break;
            }

            if (wasChanged)
            {
                PluginContext.Log.Info($"Cloud API connection status changed to \"{message}\".");
            }
        }
    }
}
