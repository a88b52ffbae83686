/*
 * Keeps the terminal's KdsSettingsData and its revision in the shared TerminalSettings. Init loads
 * the stored copy, subscribes to cloud pushes and, unless only local settings are used, starts a
 * one-shot timer whose Poll re-arms itself. Fetches from polling and the menu button queue on
 * _fetchLock; every change goes through Apply under _applyLock. Apply sets the data, refreshes the
 * dependent services, saves when asked, then raises SettingsApplied and tells all screens.
 * _firstLoad lets startup wait for the first usable configuration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.WebKDS.Hubs;
using Brarovo.Front.Api.WebKDS.Hubs.Interfaces;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Resources;
using Brarovo.Front.Api.WebKDS.Services.Balancing;
using Brarovo.Front.Api.WebKDS.Settings;
using Brarovo.Front.Api.WebKDS.Storage;
using Brarovo.Front.Api.WebKDS.Storage.Contracts.Entities;
using Microsoft.AspNetCore.SignalR;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Holds the terminal configuration: loads the local copy (data.json), fetches newer
    /// revisions from the cloud (at start, by polling, on request and when the cloud pushes one),
    /// saves them and applies them to the services that hold settings and to the screens.
    /// </summary>
    public class SettingsService : ISettingsService, IDisposable
    {
        /// <summary>
        /// After a fetch that succeeds, whether updated or up to date, the next poll comes 50
        /// minutes later; after an error, RetryInterval applies instead.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(50);
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Upper bound on how long WaitForConfigLoaded waits.
        /// </summary>
        private static readonly TimeSpan FirstLoadTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Timeout given with each host message from RequestSettingsAsync.
        /// </summary>
        private static readonly TimeSpan MessageTimeout = TimeSpan.FromSeconds(10);

        private readonly DataContextFactory _dataContextFactory;
        private readonly TerminalSettings _terminalSettings;
        private readonly AppSettings _appSettings;
        private readonly CloudApiConnectionStatusService _connectionStatus;
        private readonly KdsDiagnosticService _diagnostics;
        private readonly IHubContext<WebKDSScreenHub, IWebKDSScreenHubClient> _hubContext;
        private readonly OrderBalancerService _balancer;
        private readonly ScreenActivityService _screenActivity;
        /// <summary>
        /// One client serves all fetches; ConfigurationPushed is a static event on its type, not on
        /// this instance.
        /// </summary>
        private readonly TransportConfigurationServiceClient _client = new TransportConfigurationServiceClient();
        /// <summary>
        /// Completed once, by the local load, by local-only mode or by the first poll whatever its
        /// result; TrySetResult makes the later calls no-ops.
        /// </summary>
        private readonly TaskCompletionSource<bool> _firstLoad = new TaskCompletionSource<bool>();
        /// <summary>
        /// Held by TryApplyNewer while it calls Apply, which takes it again; Monitor locks are
        /// reentrant, so this does not deadlock.
        /// </summary>
        private readonly object _applyLock = new object();
        /// <summary>
        /// Lets only one fetch run at a time; a button press during a poll waits for the poll to
        /// finish.
        /// </summary>
        private readonly SemaphoreSlim _fetchLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Stays null in local-only mode and is set back to null by Dispose.
        /// </summary>
        private Timer _pollTimer;

        /// <summary>
        /// The argument is the force flag: true for the button and for pushes, false for polling
        /// and the local load.
        /// </summary>
        public event Action<bool> SettingsApplied;

        public SettingsService(
            DataContextFactory dataContextFactory,
            TerminalSettings terminalSettings,
            AppSettings appSettings,
            CloudApiConnectionStatusService connectionStatus,
            KdsDiagnosticService diagnostics,
            IHubContext<WebKDSScreenHub, IWebKDSScreenHubClient> hubContext,
            OrderBalancerService balancer,
            ScreenActivityService screenActivity)
        {
            _dataContextFactory = dataContextFactory ?? throw new ArgumentNullException(nameof(dataContextFactory));
            _terminalSettings = terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
            // Only the data context factory and terminal settings are required; the other
            // dependencies may be null and are used with ?. throughout.
            _appSettings = appSettings;
            _connectionStatus = connectionStatus;
            _diagnostics = diagnostics;
            _hubContext = hubContext;
            _balancer = balancer;
            _screenActivity = screenActivity;
        }

        /// <summary>
        /// Returns the live object Apply last set, or null before any settings have loaded.
        /// </summary>
        public KdsSettingsData GetCached() => _terminalSettings.Data;

        public string GetVersion() => ThisAssembly.AssemblyInformationalVersion;

        /// <summary>
        /// A null AppSettings counts as cloud mode.
        /// </summary>
        private bool LocalOnly => _appSettings?.UseOnlyLocalSettings == true;

        /// <summary>
        /// Loads the local copy, then starts the first cloud fetch and the polling in the
        /// background (unless only local settings are used).
        /// </summary>
        public void Init()
        {
            // A missing licence only shows a diagnostic; loading goes on.
            if (!PluginContext.Licensing.IsEnabled(LicenseModuleIds.Kds))
                _diagnostics?.Show("license_missing", PluginLocalResources.DiagLicenseMissing);

            TerminalSetting local;
            using (var context = _dataContextFactory.GetDataContext())
                local = context.GetSettings();

            // The stored copy is applied with force and save both false, since it came from
            // storage; its revision becomes the one held, so the cloud is only taken up for a
            // newer one.
            if (local?.Data != null)
            {
                PluginContext.Log.Info($"[Settings] Local configuration loaded, revision {local.Revision}.");
                Apply(local.Data, local.Revision, false, false);
                // Waiters are released at once with the stored data instead of waiting for the
                // cloud.
                _firstLoad.TrySetResult(true);
            }
            else
            {
                PluginContext.Log.Warn("[Settings] No local configuration.");
                _diagnostics?.Show("no_local_config", PluginLocalResources.DiagNoLocalConfig);
            }

            // Subscribed before the local-only check, so pushed revisions are applied in both
            // modes.
            TransportConfigurationServiceClient.ConfigurationPushed += OnConfigurationPushed;

            if (LocalOnly)
            {
                PluginContext.Log.Info("[Settings] UseOnlyLocalSettings: the cloud is not asked.");
                // With no stored copy in this mode, waiters are released while no settings are
                // loaded.
                _firstLoad.TrySetResult(true);
                return;
            }

            // Due time zero and an infinite period make one immediate run; Poll sets the next run
            // itself, so runs never overlap.
            _pollTimer = new Timer(_ => Poll(), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Ends when the local copy is loaded, the first cloud answer is in, or after a time-out.
        /// </summary>
        public Task WaitForConfigLoaded(CancellationToken cancellationToken = default)
        {
            // WhenAny never faults: the returned task ends on whichever comes first, including a
            // cancelled delay, and the caller cannot tell a load from a time-out.
            return Task.WhenAny(_firstLoad.Task, Task.Delay(FirstLoadTimeout, cancellationToken));
        }

        private void Poll()
        {
            // Blocks a thread-pool thread until the fetch ends; FetchAsync catches its own
            // exceptions, so the re-arming below always runs.
            var result = FetchAsync(false).GetAwaiter().GetResult();
            _firstLoad.TrySetResult(true);
            // Trace: an Error result re-arms after 1 minute, Updated or UpToDate after 50.
            _pollTimer?.Change(result == FetchResult.Error ? RetryInterval : PollInterval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// The "Request settings" menu button: fetches now and tells the result in a host message.
        /// </summary>
        public async Task RequestSettingsAsync()
        {
            var sender = PluginLocalResources.SettingsRequestNotificationSender;
            // FetchAsync catches its own exceptions, so only failures from the message calls reach
            // this catch, and those show no message.
            try
            {
                if (LocalOnly)
                {
                    PluginContext.Operations.AddWarningMessage(PluginLocalResources.SettingsLocalModeNotification, sender, MessageTimeout);
                    return;
                }

                // force is true, so a change applied here is broadcast as forced.
                switch (await FetchAsync(true))
                {
                    case FetchResult.Updated:
                        PluginContext.Operations.AddWarningMessage(PluginLocalResources.SettingsUpdatedNotification, sender, MessageTimeout);
                        break;
                    case FetchResult.UpToDate:
                        PluginContext.Operations.AddWarningMessage(PluginLocalResources.SettingsUpToDateNotification, sender, MessageTimeout);
                        break;
                    default:
                        PluginContext.Operations.AddErrorMessage(PluginLocalResources.SettingsUpdateErrorNotification, sender, MessageTimeout);
                        break;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("[Settings] RequestSettings failed.", ex);
            }
        }

        private enum FetchResult
        {
            Updated,
            UpToDate,
            Error
        }

        private async Task<FetchResult> FetchAsync(bool force)
        {
            // ConfigureAwait(false) lets the rest run without the caller's context.
            await _fetchLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Sends the revision held now; the call is synchronous and runs while the
                // semaphore is held.
                var response = _client.GetConfiguration(_terminalSettings.Revision);
                // A null or error answer shows the retry diagnostic, which stays until a good
                // answer resets it below.
                if (response == null || response.Error)
                {
                    PluginContext.Log.Warn("[Settings] The cloud answered an error.");
                    _diagnostics?.Show("remote_config_retry", PluginLocalResources.DiagRemoteConfigRetry);
                    return FetchResult.Error;
                }

                // Any good answer, even one with no newer revision, marks the cloud as reachable.
                _connectionStatus?.MarkAsAlive();
                _diagnostics?.Reset("remote_config_retry");
                return TryApplyNewer(response, force) ? FetchResult.Updated : FetchResult.UpToDate;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"[Settings] Cloud configuration fetch failed: {ex.Message}");
                _diagnostics?.Show("remote_config_retry", PluginLocalResources.DiagRemoteConfigRetry);
                return FetchResult.Error;
            }
            finally
            {
                _fetchLock.Release();
            }
        }

        /// <summary>
        /// Pushes skip _fetchLock but still compare and apply under _applyLock, always with force
        /// true; a null or error push is dropped without a log line.
        /// </summary>
        private void OnConfigurationPushed(TransportApiResponse response)
        {
            if (response == null || response.Error)
                return;
            PluginContext.Log.Info($"[Settings] The cloud pushed revision {response.Revision}.");
            TryApplyNewer(response, true);
        }

        /// <summary>Applies and saves the answer only when its revision is newer than the one held.</summary>
        private bool TryApplyNewer(TransportApiResponse response, bool force)
        {
            // Comparing and applying in one lock stops two answers from both passing the check.
            // Example: revision 5 is held and push 7 and poll answer 6 arrive together; if 7 is
            // applied first, 6 is then refused because 6 <= 7.
            lock (_applyLock)
            {
                // An equal revision counts as not newer, so the same revision is never applied
                // twice.
                if (response.Revision <= _terminalSettings.Revision)
                {
                    PluginContext.Log.Info($"[Settings] Revision {response.Revision} is not newer than {_terminalSettings.Revision}.");
                    return false;
                }

                Apply(ConvertToKdsSettings(response), response.Revision, force, true);
                return true;
            }
        }

        /// <summary>
        /// Data and revision are set first, then the dependent services are refreshed, then the
        /// data is saved when asked. The event and the broadcast follow outside this lock, but when
        /// the call comes from TryApplyNewer its lock is still held, so there they run inside it.
        /// </summary>
        private void Apply(KdsSettingsData data, long revision, bool force, bool save)
        {
            lock (_applyLock)
            {
                _terminalSettings.Data = data;
                _terminalSettings.Revision = revision;
                ScreenFilterSettingsMapper.InvalidateCache();
                _screenActivity?.UpdateSettings(data);
                _balancer?.UpdateSettings(data);

                if (save)
                {
                    using (var context = _dataContextFactory.GetDataContext())
                        context.SaveSettings(new TerminalSetting { Id = data.Terminal?.Guid ?? Guid.Empty, Revision = revision, Data = data });
                }
            }

            PluginContext.Log.Info($"[Settings] Revision {revision} applied ({data.Screens?.Count ?? 0} screens).");
            SettingsApplied?.Invoke(force);
            // Sends every connected screen the list built from the settings just set, together
            // with the force flag.
            _hubContext?.Clients.All.WebKDSTerminalSettingsUpdated(_terminalSettings.ToScreenListResponse(), force);
        }

        /// <summary>Turns the cloud answer into the settings the plug-in works with.</summary>
        public static KdsSettingsData ConvertToKdsSettings(TransportApiResponse response)
        {
            // Missing collections become empty ones, so readers need no null checks. The balancer
            // defaults to a 720-minute (12-hour) order lifetime and 30-minute retention when the
            // cloud sends none. The multi-workshop values and Terminal are copied as they are and
            // may be null.
            var data = new KdsSettingsData
            {
                Screens = response.Screens ?? new List<KdsScreenDto>(),
                Roles = response.Roles ?? new Dictionary<Guid, KdsRoleDto>(),
                Queues = response.Queues ?? new Dictionary<Guid, KdsQueueDto>(),
                QueueTypes = response.QueueTypes ?? new Dictionary<Guid, KdsQueueTypeDto>(),
                QueueGroups = response.QueueGroups ?? new Dictionary<Guid, KdsQueueGroupDto>(),
                Headers = response.Headers ?? new List<KdsHeaderDto>(),
                BalancerMaxOrderLifetimeMinutes = response.BalancerMaxOrderLifetimeMinutes ?? 720,
                BalancerFinishedRetentionMinutes = response.BalancerFinishedRetentionMinutes ?? 30,
                MultiWorkshopProductionPlace = response.MultiWorkshopProductionPlace,
                MultiWorkshopSourceStatus = response.MultiWorkshopSourceStatus,
                MultiWorkshopTargetStatus = response.MultiWorkshopTargetStatus,
                MultiWorkshopConfirmations = response.MultiWorkshopConfirmations,
                MultiWorkshopKeepVisibleAfterBump = response.MultiWorkshopKeepVisibleAfterBump,
                Terminal = response.Terminal
            };

            // The cloud sends the cook mode at the top level; the screens read it from the terminal.
            if (response.CookModeEnabled.HasValue)
            {
                // A top-level value creates a TerminalInfo when there is none and overrides the
                // terminal's own setting; for example, a terminal with cook mode on and a
                // top-level false ends with cook mode off. When the top-level value is absent, the
                // terminal's setting stands.
                data.Terminal = data.Terminal ?? new TerminalInfo();
                data.Terminal.CookModeEnabled = response.CookModeEnabled.Value;
            }

            // Built in code, so the overrides that deserialization applies are applied here.
            data.ApplyRoleViewModeOverrides();
            return data;
        }

        public void Dispose()
        {
            // The event is static, so without this it would keep this instance reachable and still
            // call it after disposal.
            TransportConfigurationServiceClient.ConfigurationPushed -= OnConfigurationPushed;
            _pollTimer?.Dispose();
            _pollTimer = null;
        }
    }
}
