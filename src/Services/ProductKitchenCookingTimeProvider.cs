/*
 * Supplies planned cooking norms and the current peak or normal cooking mode. IsPeakModeNow
 * resolves the mode through a 30-second cache. It asks the host's delivery terminal workload first
 * and falls back to the restaurant peak-hours intervals, which have their own 30-second cache, and
 * it logs the first mode and every change. TryGetPlannedNorm takes the product's time for that
 * mode and falls back to the cooking place type when the product value is missing or not positive.
 * Read and logging failures are caught so that lookups keep working.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Product-card implementation of <see cref="IKitchenCookingTimeProvider"/>.
    /// The planned cooking norm comes from the product itself
    /// (IProduct.CookingTimeNormal/CookingTimePeak) with a CookingPlaceType fallback,
    /// the cooking mode - from the current iiko mode with a peak-hours schedule
    /// fallback. The mode and the schedule are cached.
    /// </summary>
    public sealed class ProductKitchenCookingTimeProvider : IKitchenCookingTimeProvider
    {
        private static readonly TimeSpan ScheduleCacheTtl = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ModeCacheTtl = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Null until the first read. Empty lists are cached as well, so an empty or failed read is
        /// retried only after ScheduleCacheTtl.
        /// </summary>
        private IReadOnlyList<ITimePeakInterval> _cachedIntervals;
        private DateTime _cachedAtUtc = DateTime.MinValue;

        /// <summary>
        /// Null before the first call, which makes the first log line say "initial" instead of
        /// "changed".
        /// </summary>
        private bool? _lastPeakMode;
        /// <summary>
        /// Never cleared, so the empty-schedule message appears at most once per instance.
        /// </summary>
        private bool _emptyScheduleLogged;

        private bool _modeCacheValid;
        private bool _cachedMode;
        /// <summary>
        /// Tells whether the cached mode came from iiko or from the schedule; the log's source text
        /// reads it.
        /// </summary>
        private bool _modeFromIiko;
        private DateTime _modeCachedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Set by the first failed iiko read and cleared by the next successful one, so each
        /// failure streak logs one warning and one recovery.
        /// </summary>
        private bool _iikoModeFailedLogged;

        private readonly object _lock = new object();

        public ProductKitchenCookingTimeProvider()
        {
            LogInfo("[KitchenIndicators] Planned cooking norm source: product card "
                + "(IProduct.CookingTimeNormal/CookingTimePeak); cooking mode: current iiko mode "
                + "(manual switch if set, otherwise the restaurant peak-hours schedule).");
        }

        public bool IsPeakModeNow(DateTime localNow)
        {
            // The result can be up to ModeCacheTtl old; localNow is used only when the cache
            // refreshes.
            var peak = ResolveCurrentMode(localNow);

            if (_lastPeakMode != peak)
            {
                var firstResolution = _lastPeakMode == null;
                _lastPeakMode = peak;
                var source = _modeFromIiko ? "iiko" : "peak-hours schedule";

                if (firstResolution)
                {
                    LogInfo($"[KitchenIndicators] Cooking mode (initial): {(peak ? "PEAK" : "NORMAL")} "
                        + $"(localNow={localNow:yyyy-MM-dd HH:mm:ss}, source={source}).");
                }
                else
                {
                    LogInfo($"[KitchenIndicators] Cooking mode changed: {(peak ? "PEAK" : "NORMAL")} "
                        + $"(localNow={localNow:yyyy-MM-dd HH:mm:ss}, source={source}). "
                        + $"It applies only to rows whose deadline is not fixed yet; "
                        + $"fixed deadlines are never recalculated.");
                }
            }

            return peak;
        }

        /// <summary>
        /// Resolves the cooking mode: the current iiko mode anyway (manual switch
        /// overrides the auto schedule in iiko itself), with the local schedule as a
        /// fallback when iiko data is unavailable. Checked at most every ModeCacheTtl.
        /// </summary>
        private bool ResolveCurrentMode(DateTime localNow)
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                // The TTL runs on the UTC clock, not on localNow. For example, a refresh at
                // 12:00:00 serves calls until 12:00:29.999, and a call at 12:00:30 refreshes
                // again.
                if (_modeCacheValid && now - _modeCachedAtUtc < ModeCacheTtl)
                {
                    return _cachedMode;
                }

                bool modeFromIiko;
                // The return value records whether iiko answered, and the out value carries its
                // mode.
                _modeFromIiko = TryReadModeFromIiko(out modeFromIiko);
                _cachedMode = _modeFromIiko
                    ? modeFromIiko
                    : IsPeakBySchedule(localNow);
                _modeCacheValid = true;
                _modeCachedAtUtc = now;
                return _cachedMode;
            }
        }

        private bool TryReadModeFromIiko(out bool isPeak)
        {
            isPeak = false;

            try
            {
                var workload = PluginContext.Operations.CalculateDeliveryTerminalWorkload();
                // A null workload counts as unavailable and falls back to the schedule without a
                // warning.
                if (workload == null)
                {
                    return false;
                }

                isPeak = workload.IsTimePeak;

                if (_iikoModeFailedLogged)
                {
                    _iikoModeFailedLogged = false;
                    LogInfo("[KitchenIndicators] Current kitchen mode is read from iiko again.");
                }

                return true;
            }
            catch (Exception ex)
            {
                if (!_iikoModeFailedLogged)
                {
                    _iikoModeFailedLogged = true;
                    LogWarn("[KitchenIndicators] Failed to read the current kitchen mode from iiko: "
                        + ex.Message + ". Peak mode is determined by the peak-hours schedule. "
                        + "The message is logged once until the mode is read again.");
                }

                return false;
            }
        }

        private bool IsPeakBySchedule(DateTime localNow)
        {
            var intervals = GetTimePeakIntervals();
            // With no intervals the mode is normal.
            if (intervals == null || intervals.Count == 0)
            {
                return false;
            }

            var dayOfWeek = localNow.DayOfWeek;
            var timeOfDay = localNow.TimeOfDay;

            foreach (var interval in intervals)
            {
                // Null intervals, intervals without days, and intervals whose End is not after
                // Begin are skipped. For example, 22:00–02:00 never matches.
                if (interval == null || interval.End <= interval.Begin
                    || interval.DaysOfWeek == null || !interval.DaysOfWeek.Contains(dayOfWeek))
                {
                    continue;
                }

                // Begin is inclusive and End is exclusive: 11:00–14:00 matches at 11:00 but not at
                // 14:00.
                if (timeOfDay >= interval.Begin && timeOfDay < interval.End)
                {
                    return true;
                }
            }

            return false;
        }

        public TimeSpan? TryGetPlannedNorm(IProduct product, bool isPeakMode)
        {
            if (product == null)
            {
                return null;
            }

            var norm = PickNorm(product.CookingTimeNormal, product.CookingTimePeak, isPeakMode);
            if (norm.HasValue)
            {
                return norm;
            }

            // The product value is empty (0/NULL) - rows without their own norm
            // fall back to the CookingPlaceType norm/peak.
            var cookingPlaceType = product.CookingPlaceType;
            // Without a cooking place type there is no fallback, and the caller gets null.
            return cookingPlaceType == null
                ? null
                : PickNorm(cookingPlaceType.CookingTimeNormal, cookingPlaceType.CookingTimePeak, isPeakMode);
        }

        private static TimeSpan? PickNorm(TimeSpan? normal, TimeSpan? peak, bool isPeakMode)
        {
            var norm = isPeakMode ? peak : normal;
            // Zero or negative values count as missing. For example, in peak mode a product with
            // CookingTimePeak 0 takes the cooking place type's peak time even if its normal time
            // is set.
            return norm.HasValue && norm.Value > TimeSpan.Zero ? norm : (TimeSpan?)null;
        }

        /// <summary>
        /// Lazily reads and caches peak hours intervals from iiko settings.
        /// </summary>
        private IReadOnlyList<ITimePeakInterval> GetTimePeakIntervals()
        {
            // Also entered from ResolveCurrentMode while it already holds _lock. Monitor locks are
            // reentrant, so the nested lock on the same thread does not block.
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                if (_cachedIntervals != null && now - _cachedAtUtc < ScheduleCacheTtl)
                {
                    return _cachedIntervals;
                }

                try
                {
                    var settings = PluginContext.Operations.GetRestaurantKitchenSettings();
                    // Null settings or a null interval list are cached as an empty list.
                    _cachedIntervals = settings?.TimePeakIntervals ?? new List<ITimePeakInterval>();
                }
                catch (Exception ex)
                {
                    LogWarn("[KitchenIndicators] Failed to read peak hours schedule: " + ex.Message
                        + ". Normal cooking mode is used for all rows.");
                    // A failure is cached as an empty schedule for the TTL, so it is retried at
                    // most every ScheduleCacheTtl and warned about on each failed retry.
                    _cachedIntervals = new List<ITimePeakInterval>();
                }

                if (_cachedIntervals.Count == 0 && !_emptyScheduleLogged)
                {
                    _emptyScheduleLogged = true;
                    LogInfo("[KitchenIndicators] Peak hours schedule is empty - "
                        + "all rows use the normal cooking norm (peak norm is not applied).");
                }

                _cachedAtUtc = now;
                return _cachedIntervals;
            }
        }

        private static void LogInfo(string message)
        {
            // Logging errors are swallowed so that a failing log cannot break mode or norm
            // lookups.
            try { PluginContext.Log.Info(message); } catch { }
        }

        private static void LogWarn(string message)
        {
            try { PluginContext.Log.Warn(message); } catch { }
        }
    }
}
