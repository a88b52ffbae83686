/*
 * Shows each diagnostic message to the operator at most once per key for the life of one service
 * instance. Errors and warnings go to the host's message operations with a fixed timeout. The
 * constructor publishes the newest instance through the static Instance property so that ShowSafe
 * can reach it from anywhere. Show records the key before displaying the message, and Reset
 * forgets a key so its message can appear again. Before any instance exists, ShowSafe displays
 * messages directly without de-duplication.
 */
using System;
using System.Collections.Concurrent;
using Brarovo.Front.Api.WebKDS.Resources;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public class KdsDiagnosticService
    {
        /// <summary>
        /// This works as a concurrent set: only the keys matter, and the byte value stored is
        /// always 0.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _shownMessages = new ConcurrentDictionary<string, byte>();

        public const string CloudApiNotAliveKey = "cloud_api_not_alive";

        public KdsDiagnosticService()
        {
            // Each construction replaces the static instance, so a later instance takes over
            // de-duplication with an empty key set.
            Instance = this;
        }

        public bool HasBeenShown(string key) => _shownMessages.ContainsKey(key);

        public void Reset(string key)
        {
            _shownMessages.TryRemove(key, out _);
        }

        public void Show(string key, string message, DiagnosticSeverity severity = DiagnosticSeverity.Warning)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException(nameof(key));

            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            // TryAdd is atomic, so when two threads show the same key at once only one of them
            // displays it.
            if (!_shownMessages.TryAdd(key, 0))
            {
                PluginContext.Log.Info($"[Diagnostic] Message '{key}' already shown this session, skipping.");
                return;
            }

            PluginContext.Log.Info($"[Diagnostic] Showing notification: key='{key}', severity='{severity}', message='{message}'");
            ShowNotification(message, key, severity);
        }

        public static void ShowSafe(string key, string message, DiagnosticSeverity severity = DiagnosticSeverity.Warning)
        {
            var instance = Instance;
            if (instance != null)
            {
                instance.Show(key, message, severity);
            }
            else
            {
                PluginContext.Log.Warn($"[Diagnostic] Instance not yet initialized. key='{key}', message='{message}'");
                // Nothing records the key on this path, so repeated calls made before construction
                // each show the message.
                ShowNotification(message, key, severity);
            }
        }

        private static void ShowNotification(string message, string key, DiagnosticSeverity severity)
        {
            try
            {
                var category = PluginLocalResources.KitchenScreenTitle;

                if (severity == DiagnosticSeverity.Error)
                {
                    PluginContext.Operations.AddErrorMessage(message, category, MessageTimeout);
                }
                else
                {
                    PluginContext.Operations.AddWarningMessage(message, category, MessageTimeout);
                }
            }
            catch (Exception ex)
            {
                // A failing host call is logged and swallowed here, so a diagnostic never throws
                // into its caller.
                PluginContext.Log.Error($"[Diagnostic] Notification failed for '{key}': {ex.Message}", ex);
            }
        }

        public static KdsDiagnosticService Instance { get; internal set; }

        private static readonly TimeSpan MessageTimeout = TimeSpan.FromSeconds(10);
    }
}
