using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.WebKDS.Hubs;
using Brarovo.Front.Api.WebKDS.Hubs.Interfaces;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services.Balancing;
using Brarovo.Front.Api.WebKDS.Storage;
using Microsoft.AspNetCore.SignalR;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Which screens are switched on. A screen that changes queue status switches its queues with
    /// it, and only active queues are balanced. Changes are kept in SQLite and reported to the
    /// cloud; a screen with no record is active.
    /// </summary>
    public class ScreenActivityService : IScreenActivityService
    {
        private readonly KdsSqliteStorage _storage;
        private readonly OrderBalancerService _balancer;
        private readonly IHubContext<WebKDSScreenHub, IWebKDSScreenHubClient> _hubContext;
        private readonly IServiceProvider _services;
        private readonly ConcurrentDictionary<string, ScreenActivityRecord> _screens;
        private readonly ConcurrentDictionary<string, QueueActivityRecord> _queues;
        private readonly object _sync = new object();
        private KdsSettingsData _settings;

        public ScreenActivityService(
            KdsSqliteStorage storage,
            OrderBalancerService balancer,
            IHubContext<WebKDSScreenHub, IWebKDSScreenHubClient> hubContext,
            IServiceProvider services = null)
        {
            _services = services;
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _balancer = balancer;
            _hubContext = hubContext;
            _screens = new ConcurrentDictionary<string, ScreenActivityRecord>(
                _storage.LoadAllScreenActivity().ToDictionary(r => r.ScreenCode, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            _queues = new ConcurrentDictionary<string, QueueActivityRecord>(
                _storage.LoadAllQueueActivity().ToDictionary(r => r.QueueGuid, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        }

        public bool IsScreenActive(string screenCode)
        {
            return screenCode == null || !_screens.TryGetValue(screenCode, out var record) || record.Active;
        }

        /// <summary>
        /// Takes a new configuration: the kept queue switches are applied to its queues, and the
        /// records of screens it no longer has are dropped.
        /// </summary>
        public void UpdateSettings(KdsSettingsData settings)
        {
            lock (_sync)
            {
                _settings = settings;
                if (settings == null)
                    return;

                var queuesChanged = false;
                foreach (var queue in settings.Queues.Values)
                {
                    if (queue != null && _queues.TryGetValue(queue.Guid.ToString(), out var record) && queue.IsActive != record.Active)
                    {
                        queue.IsActive = record.Active;
                        queuesChanged = true;
                    }
                }

                foreach (var code in _screens.Keys.Where(code => settings.Screens.All(s => !string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase))).ToList())
                {
                    _screens.TryRemove(code, out _);
                    _storage.DeleteScreenActivity(code);
                }

                if (queuesChanged)
                    _balancer?.UpdateSettings(settings);
            }
        }

        /// <summary>Switches a screen on or off; false when the configuration has no such screen.</summary>
        public bool ToggleScreenActive(string screenCode, bool active)
        {
            lock (_sync)
            {
                var screen = _settings?.Screens.FirstOrDefault(s => string.Equals(s.Code, screenCode, StringComparison.OrdinalIgnoreCase));
                if (screen == null)
                    return false;

                var now = DateTime.UtcNow;
                var record = new ScreenActivityRecord { ScreenGuid = screen.Guid.ToString(), ScreenCode = screen.Code, Active = active, ActiveChangedAt = now };
                _screens[screen.Code] = record;
                _storage.UpsertScreenActivity(record);

                if (screen.ChangeQueueStatus)
                {
                    foreach (var queueGuid in screen.QueuesGuids)
                    {
                        if (_settings.Queues.TryGetValue(queueGuid, out var queue) && queue != null)
                            queue.IsActive = active;
                        var queueRecord = new QueueActivityRecord { QueueGuid = queueGuid.ToString(), Active = active, ActiveChangedAt = now };
                        _queues[queueRecord.QueueGuid] = queueRecord;
                        _storage.UpsertQueueActivity(queueRecord);
                    }
                    _balancer?.UpdateSettings(_settings);
                }

                PluginContext.Log.Info($"[ScreenActivity] Screen {screen.Code} is {(active ? "active" : "inactive")}.");
            }

            _hubContext?.Clients.All.ScreenActivityUpdated(GetActivities());
            SyncToCloud();
            // A screen switched on catches up with the orders it was not given while inactive.
            // Looked up on use: the screen update service itself depends on this one.
            if (active)
                (_services?.GetService(typeof(ScreenUpdateService)) as ScreenUpdateService)?.UpdateFull("ScreenActivity");
            return true;
        }

        /// <summary>The activity of every configured screen, as the screens get it.</summary>
        public List<ScreenActivityDto> GetActivities()
        {
            var screens = _settings?.Screens ?? new List<KdsScreenDto>();
            return screens.Where(s => !string.IsNullOrEmpty(s.Code)).Select(s => new ScreenActivityDto
            {
                ScreenCode = s.Code,
                Active = IsScreenActive(s.Code),
                QueueActive = s.ChangeQueueStatus ? IsScreenActive(s.Code) : (bool?)null
            }).ToList();
        }

        /// <summary>Reports the unsynced changes to the cloud and marks them synced when it took them.</summary>
        public void SyncToCloud()
        {
            try
            {
                var request = new TransportActivityRequest
                {
                    Screens = _storage.GetUnsyncedScreenActivity(),
                    Queues = _storage.GetUnsyncedQueueActivity()
                };
                if (request.Screens.Count == 0 && request.Queues.Count == 0)
                    return;
                if (!new TransportConfigurationServiceClient().SaveActivity(request))
                    return;
                foreach (var screen in request.Screens)
                    _storage.MarkScreenActivitySynced(screen.ScreenCode);
                foreach (var queue in request.Queues)
                    _storage.MarkQueueActivitySynced(queue.QueueGuid);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"[ScreenActivity] Cloud sync failed, kept for the next try: {ex.Message}");
            }
        }

        /// <summary>Deletes synced records older than the cut-off.</summary>
        public void CleanupOldRecords(DateTime cutoffUtc)
        {
            var screens = _storage.DeleteSyncedScreenActivityOlderThan(cutoffUtc);
            var queues = _storage.DeleteSyncedQueueActivityOlderThan(cutoffUtc);
            PluginContext.Log.Info($"[ScreenActivity] Cleanup: {screens} screen and {queues} queue records removed.");
        }
    }
}
