/*
 * Runs a periodic background refresh of kitchen indicators. A thread-pool timer first fires 20
 * seconds after construction and then every 30 seconds, and each tick asks ScreenUpdateService to
 * recompute the indicators. Two int flags, changed through Interlocked, keep ticks from
 * overlapping and make disposal happen once. A failure in a tick is logged and swallowed, so the
 * timer keeps firing.
 */
using System;
using System.Threading;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public sealed class KitchenIndicatorsTimer : IDisposable
    {
        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan Period = TimeSpan.FromSeconds(30);

        private readonly Timer _timer;
        private readonly ScreenUpdateService _screenUpdateService;
        private int _disposed;
        private int _tickInProgress;

        public KitchenIndicatorsTimer(ScreenUpdateService screenUpdateService)
        {
            _screenUpdateService = screenUpdateService ?? throw new ArgumentNullException(nameof(screenUpdateService));
            // The timer starts here, so the service field must be assigned before this line.
            _timer = new Timer(Tick, null, InitialDelay, Period);
            LogInfo(
                $"[KitchenIndicatorsTimer] Started. First run in {InitialDelay.TotalSeconds:0}s, period {Period.TotalSeconds:0}s " +
                $"(updates are pushed to screens via SignalR only when values change).");
        }

        private void Tick(object state)
        {
            if (_disposed != 0)
            {
                return;
            }

            // Timer callbacks can run concurrently when an update takes longer than the period.
            // This skips such a tick instead of running two updates at once, and the flag is
            // cleared in the finally block.
            if (Interlocked.CompareExchange(ref _tickInProgress, 1, 0) != 0)
            {
                return;
            }

            try
            {
                _screenUpdateService.UpdateIndicators("KitchenIndicatorsTimer");
            }
            catch (Exception error)
            {
                LogWarn($"[KitchenIndicatorsTimer] Tick failed: {error}");
            }
            finally
            {
                Interlocked.Exchange(ref _tickInProgress, 0);
            }
        }

        public void Dispose()
        {
            // Only the first call stops the timer and logs; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _timer?.Dispose();
            LogInfo("[KitchenIndicatorsTimer] Stopped.");
        }

        private static void LogInfo(string message)
        {
            try
            {
                PluginContext.Log.Info(message);
            }
            catch
            {
            }
        }

        private static void LogWarn(string message)
        {
            try
            {
                PluginContext.Log.Warn(message);
            }
            catch
            {
            }
        }
    }
}
