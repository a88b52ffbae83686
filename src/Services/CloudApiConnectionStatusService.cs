/*
 * Tracks whether the Cloud API connection is alive from the host's "CloudApiConnectionStatus"
 * notifications, and shows or clears one warning diagnostic under a fixed key when the status
 * changes. The constructor subscribes, and IsAlive stays false until an "Alive" notification
 * arrives or an outside probe calls MarkAsAlive.
 */
using Brarovo.Front.Api.WebKDS.Resources;
using System;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public class CloudApiConnectionStatusService
    {
        public bool IsAlive { get; private set; }
        /// <summary>
        /// Raw text of the last notification, or "Alive" after a probe. Each new message is
        /// compared with it to detect a change.
        /// </summary>
        private string _lastStatus;
        private readonly KdsDiagnosticService _diagnosticService;

        public CloudApiConnectionStatusService(KdsDiagnosticService diagnosticService)
        {
            _diagnosticService = diagnosticService ?? throw new ArgumentNullException(nameof(diagnosticService));

            PluginContext.Log.Info("CloudApiConnectionStatusService: subscribing to CloudApiConnectionStatus notifications...");
            PluginContext.Operations.GetExternalNotificationSubscription("CloudApiConnectionStatus")
                .Subscribe(OnExternalNotificationSubscription);
            PluginContext.Log.Info("CloudApiConnectionStatusService: subscribed. Initial IsAlive = false (waiting for notification or probe).");
        }

        /// <summary>
        /// Heals the Alive state from an active data probe. The "CloudApiConnectionStatus"
        /// notification is event-driven and can stay "Inactive" while the API itself works;
        /// a later "Inactive" notification sets IsAlive back to false.
        /// </summary>
        public void MarkAsAlive()
        {
            if (!IsAlive)
            {
                IsAlive = true;
                // Storing "Alive" here means a following "Alive" notification counts as unchanged
                // and does not reset the diagnostic again.
                _lastStatus = "Alive";
                PluginContext.Log.Info("CloudApiConnectionStatusService: MarkAsAlive() called - Cloud API connection marked as Alive (from active probe).");
                ResetDiagnosticMessages();
            }
        }

        private void OnExternalNotificationSubscription(string message)
        {
            var previousStatus = _lastStatus;
            _lastStatus = message;
            // A repeated message still sets IsAlive but leaves the diagnostic alone. For example,
            // Inactive followed by Inactive shows the warning once.
            var statusChanged = previousStatus != message;

            PluginContext.Log.Info($"CloudApiConnectionStatusService: received notification \"{message}\" (previous=\"{previousStatus ?? "null"}\", statusChanged={statusChanged}).");

            switch (message)
            {
                case "Alive":
                    IsAlive = true;
                    if (statusChanged)
                    {
                        ResetDiagnosticMessages();
                    }
                    break;
                case "Inactive":
                    IsAlive = false;
                    if (statusChanged)
                    {
                        ShowNotAliveDiagnostic();
                    }
                    break;
                // Unknown text marks the connection dead without touching the diagnostic. Because
                // _lastStatus now holds that text, the next Alive or Inactive counts as a change.
                default:
                    PluginContext.Log.Error($"Unknown Cloud API connection status: \"{message}\".");
                    IsAlive = false;
                    break;
            }

            if (statusChanged)
            {
                PluginContext.Log.Info($"Cloud API connection status changed to \"{message}\".");
            }
        }

        private void ResetDiagnosticMessages()
        {
            // Uses the same key as ShowNotAliveDiagnostic, so this reset pairs with that warning.
            _diagnosticService.Reset("cloud_api_not_alive");
        }

        private void ShowNotAliveDiagnostic()
        {
            _diagnosticService.Show(
                "cloud_api_not_alive",
                PluginLocalResources.DiagCloudApiNotAlive,
                DiagnosticSeverity.Warning);
        }
    }
}
