/*
 * Periodically purges aged balancing data. On each timer tick it first asks OrderBalancerService
 * for expired orders and clears each one, then deletes balance and bump rows older than the
 * lifetime TTL from SQLite, and then drops screen activity records older than 30 days. The TTL and
 * finished retention come from cached settings, with fallbacks when settings or values are null.
 */
using System;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services.Balancing
{
    /// <summary>
    /// Периодически удаляет записи из SQLite таблиц balance_assignments и bump_operations по TTL.
    /// Каждые 30 минут удаляет записи старше настроенного TTL (по умолчанию 12 часов).
    /// </summary>
    public class SqliteCleanupTimer : IDisposable
    {
        private static readonly TimeSpan ScreenActivityRetention = TimeSpan.FromDays(30);

        private readonly Timer _timer;
        private readonly KdsSqliteStorage _storage;
        private readonly OrderBalancerService _balancerService;
        private readonly SettingsService _settingsService;
        private readonly ScreenActivityService _screenActivityService;

        public SqliteCleanupTimer(KdsSqliteStorage storage, OrderBalancerService balancerService, SettingsService settingsService, ScreenActivityService screenActivityService)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _balancerService = balancerService ?? throw new ArgumentNullException(nameof(balancerService));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _screenActivityService = screenActivityService ?? throw new ArgumentNullException(nameof(screenActivityService));
            // The first pass runs 5 minutes after construction and then every 30 minutes, on
            // thread-pool threads, so a slow pass can overlap the next one.
            _timer = new Timer(Cleanup, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30));
        }

        private void Cleanup(object state)
        {
            try
            {
                var settings = _settingsService.GetCached();
                // The TTL serves both as the maximum in-memory order lifetime and as the SQLite
                // cutoff.
                var ttl = TimeSpan.FromMinutes(settings?.BalancerMaxOrderLifetimeMinutes ?? 720);

                // 1. Сначала чистим истёкшие заказы из памяти (ConcurrentDictionary в ордер-балансере)
                var retentionMinutes = settings?.BalancerFinishedRetentionMinutes ?? 30;
                var retention = TimeSpan.FromMinutes(retentionMinutes);
                // An order qualifies by age at least ttl, or by being fully finished for at least
                // retention. For example, with retention 30, an order finished 31 minutes ago is
                // cleared even if it was created only an hour ago.
                var expiredOrderIds = _balancerService.GetExpiredOrderIds(ttl, retention);
                int expired = 0;
                foreach (var orderId in expiredOrderIds)
                {
                    // ClearOrder removes the in-memory result and also deletes that order's SQLite
                    // assignments, logging instead of throwing if the delete fails.
                    _balancerService.ClearOrder(orderId);
                    expired++;
                }

                // 2. Затем чистим SQLite по TTL
                var cutoff = DateTime.UtcNow - ttl;
                int deletedBalance = _storage.DeleteBalanceOlderThan(cutoff);
                int deletedBumps = _storage.DeleteBumpsOlderThan(cutoff);

                // Nothing is logged on a pass that removed nothing.
                if (deletedBalance > 0 || expired > 0 || deletedBumps > 0)
                {
                    PluginContext.Log.Info(
                        $"[Cleanup] Deleted balance: {deletedBalance} TTL, {expired} expired (retention {retention.TotalMinutes}m); bumps: {deletedBumps} TTL");
                }

                // 3. Чистим старые данные активности экранов (старше 30 дней)
                var activityCutoff = DateTime.UtcNow - ScreenActivityRetention;
                // An exception in any earlier step skips this activity cleanup for the current
                // pass.
                _screenActivityService.CleanupOldRecords(activityCutoff);
            }
            catch (Exception ex)
            {
                // A caught error ends only this pass, and the timer keeps its schedule.
                PluginContext.Log.Error($"[Cleanup] Error: {ex}");
            }
        }

        public void Dispose()
        {
            // This stops future callbacks but does not wait for a pass that is already running.
            _timer?.Dispose();
        }
    }
}
