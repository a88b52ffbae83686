/*
 * Shows kitchen-screen warning or error notifications at most once per key for the lifetime of a
 * service instance, and logs each attempt. Show marks the key before displaying it. ShowSafe goes
 * through whichever instance Instance holds (each constructor sets it to itself) and shows the
 * message directly when there is none. Reset clears a key so it can be shown again. Notification
 * failures are logged rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using Brarovo.Front.Api.WebKDS.Resources;

namespace Brarovo.Front.Api.WebKDS.Services {
    /// <summary>
    /// Одноразовые диагностические сообщения кухонного плагина.
    /// </summary>
    public class KdsDiagnosticService {
        public const string CloudApiNotAliveKey = "cloud_api_not_alive";

        public static KdsDiagnosticService Instance { get; internal set; }

        /// <summary>
        /// Used as a thread-safe set of shown keys; the byte values are ignored.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _shownMessages = new ConcurrentDictionary<string, byte>();

        private static readonly TimeSpan MessageTimeout = TimeSpan.FromSeconds(10);

        public KdsDiagnosticService() {
            Instance = this;
        }

        public bool HasBeenShown(string key) {
            return _shownMessages.ContainsKey(key);
        }

        public void Reset(string key) {
            _shownMessages.TryRemove(key, out _);
        }

        public void Show(string key, string message, DiagnosticSeverity severity = DiagnosticSeverity.Warning) {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
            if (string.IsNullOrEmpty(message)) throw new ArgumentNullException(nameof(message));

            // TryAdd is atomic, so concurrent calls with the same key produce a single
            // notification. The key stays marked even if ShowNotification later fails, so it is
            // not retried until Reset.
            if (!_shownMessages.TryAdd(key, 0)) {
                PluginContext.Log.Info("[Diagnostic] Message '" + key + "' already shown this session, skipping.");
                return;
            }

            PluginContext.Log.Info(string.Format(
                "[Diagnostic] Showing notification: key='{0}', severity='{1}', message='{2}'",
                key, severity, message));

            ShowNotification(message, key, severity);
        }

        public static void ShowSafe(string key, string message, DiagnosticSeverity severity = DiagnosticSeverity.Warning) {
            var svc = Instance;
            if (svc != null) {
                svc.Show(key, message, severity);
                return;
            }

            PluginContext.Log.Warn("[Diagnostic] Instance not yet initialized. key='" + key + "', message='" + message + "'");
            // This path records no key, so every call made before initialization shows its message
            // again.
            ShowNotification(message, key, severity);
        }

        private static void ShowNotification(string message, string key, DiagnosticSeverity severity) {
            try {
                var title = PluginLocalResources.KitchenScreenTitle;
                // Only Error uses the error channel; every other severity is shown as a warning.
                if (severity == DiagnosticSeverity.Error) {
                    PluginContext.Operations.AddErrorMessage(message, title, MessageTimeout);
                }
                else {
                    PluginContext.Operations.AddWarningMessage(message, title, MessageTimeout);
                }
            }
            catch (Exception ex) {
                PluginContext.Log.Error("[Diagnostic] Notification failed for '" + key + "': " + ex.Message, ex);
            }
        }
    }
}
