/*
 * Asks the screen update service to refresh the indicators block on a fixed schedule, independent
 * of kitchen events. A System.Threading.Timer calls Tick on a thread-pool thread; two integer
 * flags, changed with Interlocked, stop overlapping ticks and repeated disposal. Errors from a
 * tick are logged and never leave the callback.
 */
using System;
using System.Threading;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Periodic timer that asks for a refreshed <c>indicators</c> block even when no
    /// kitchen event occurred.
    ///
    /// <para>It reuses <see cref="ScreenUpdateService.UpdateIndicators"/> on every tick.</para>
    /// </summary>
    public sealed class KitchenIndicatorsTimer : IDisposable
    {
        /// <summary>
        /// The first tick fires 20 s after construction, then every 30 s.
        /// </summary>
        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan Period = TimeSpan.FromSeconds(30);

        private readonly Timer _timer;
        private readonly ScreenUpdateService _screenUpdateService;
        private int _disposed;
        /// <summary>
        /// 1 while a tick is running, 0 otherwise; the timer can start a new callback before the
        /// previous one returns.
        /// </summary>
        private int _tickInProgress;

        public KitchenIndicatorsTimer(ScreenUpdateService screenUpdateService)
        {
            _screenUpdateService = screenUpdateService ?? throw new ArgumentNullException(nameof(screenUpdateService));
            _timer = new Timer(Tick, null, InitialDelay, Period);
            LogInfo($"[KitchenIndicatorsTimer] Started. First run in {InitialDelay.TotalSeconds:0}s, period {Period.TotalSeconds:0}s " +
                    "(updates are pushed to screens via SignalR only when values change).");
        }

        private void Tick(object state)
        {
            // A callback already scheduled can still arrive after Dispose; this check makes it
            // return without work.
            if (_disposed != 0)
            {
                return;
            }
            // skip overlapping ticks if a previous one is still running
            if (Interlocked.CompareExchange(ref _tickInProgress, 1, 0) != 0)
            {
                return;
            }
            try
            {
                // The string identifies this caller to the update service.
                _screenUpdateService.UpdateIndicators("KitchenIndicatorsTimer");
            }
            catch (Exception ex)
            {
                // Catching here keeps the exception off the thread-pool thread, where an unhandled
                // exception would end the process.
                LogWarn($"[KitchenIndicatorsTimer] Tick failed: {ex}");
            }
            finally
            {
                // Reset in finally so that a failed tick does not block every later tick.
                Interlocked.Exchange(ref _tickInProgress, 0);
            }
        }

        public void Dispose()
        {
            // Exchange makes Dispose run its body once, even when called from several threads at
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            _timer?.Dispose();
            LogInfo("[KitchenIndicatorsTimer] Stopped.");
        }

        private static void LogInfo(string message)
        {
            try { PluginContext.Log.Info(message); }
            catch { /* logger unavailable */ }
        }

        private static void LogWarn(string message)
        {
            try { PluginContext.Log.Warn(message); }
            catch { /* logger unavailable */ }
        }
    }
}
