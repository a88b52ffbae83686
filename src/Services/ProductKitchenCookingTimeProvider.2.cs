using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Kitchen norms come from the plugin: the cooking-time norm (IProduct.CookingTimeNormal /
    /// CookingTimePeak) is preferred, with fallback to the cooking-place-type norm (CookingPlaceType) between
    /// the same normal/peak buckets. The fact norms (FactCookingTimeNormal / FactCookingTimePeak) are not consulted.
    /// <para>
    /// The cooking mode (normal vs peak) is the CURRENT iiko mode (rg-x7me-v373): read from
    /// <c>DeliveryTerminalWorkload.IsTimePeak</c>. The restaurant peak-hours schedule
    /// (<see cref="IRestaurantKitchenSettings.TimePeakIntervals"/>) is only the FALLBACK when iiko mode is
    /// unavailable. Both the mode and the schedule are cached with a short TTL.
    /// </para>
    /// </summary>
    public sealed class ProductKitchenCookingTimeProvider : IKitchenCookingTimeProvider
    {
        private static readonly TimeSpan ScheduleCacheTtl = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ModeCacheTtl = TimeSpan.FromSeconds(30);

        private readonly object _lock = new object();
        private IReadOnlyList<ITimePeakInterval> _cachedIntervals;
        private DateTime _cachedAtUtc = DateTime.MinValue;
        private bool? _lastPeakMode;                 // observability: logs once on mode change
        private bool _emptyScheduleLogged;
        // iiko-mode read cache; the short TTL is a safety bound.
        private bool _modeCacheValid;
        private DateTime _modeCachedAtUtc = DateTime.MinValue;
        private bool _cachedMode;
        // Where the current mode came from (observability): "iiko" (workload) or "schedule" (fallback).
        private bool _modeFromIiko;
        // One-shot fallback log: a broken iiko read degrades silently to schedule-only mode, so log once per outage.
        private bool _iikoModeFailedLogged;

        public ProductKitchenCookingTimeProvider()
        {
            LogInfo("[KitchenIndicators] Planned cooking norm source: product card (IProduct.CookingTimeNormal/CookingTimePeak); "
                + "cooking mode: current iiko mode (manual switch if set, otherwise the restaurant peak-hours schedule).");
        }

        /// <summary>True when cooking indicators should use peak norms. iiko mode is primary
        /// (<see cref="TryReadModeFromIiko"/>); otherwise the peak-hours schedule is the fallback.</summary>
        public bool IsPeakModeNow(DateTime localNow)
        {
            bool isPeak = ResolveCurrentMode(localNow);
            // The mode is logged only when it differs from the last one seen, so a steady mode
            // does not fill the log every call.
            if (_lastPeakMode != isPeak)
            {
                bool hadPrevious = _lastPeakMode.HasValue;
                _lastPeakMode = isPeak;
                string source = _modeFromIiko ? "iiko" : "peak-hours schedule";
                if (hadPrevious)
                {
                    LogInfo($"[KitchenIndicators] Cooking mode changed: {(isPeak ? "PEAK" : "NORMAL")} "
                            + $"(localNow={localNow:yyyy-MM-dd HH:mm:ss}, source={source}). " +
                            "It applies only to rows whose deadline is not fixed yet; fixed deadlines are never recalculated.");
                }
                else
                {
                    LogInfo($"[KitchenIndicators] Cooking mode (initial): {(isPeak ? "PEAK" : "NORMAL")} "
                            + $"(localNow={localNow:yyyy-MM-dd HH:mm:ss}, source={source}).");
                }
            }
            return isPeak;
        }

        /// <summary>Current cooking mode: iiko mode first, the restaurant peak-hours schedule as fallback.
        /// The result is cached for <see cref="ModeCacheTtl"/>.</summary>
        private bool ResolveCurrentMode(DateTime localNow)
        {
            lock (_lock)
            {
                DateTime nowUtc = DateTime.UtcNow;
                // Within 30 seconds of the last read the cached mode is reused without calling
                // iiko or the schedule.
                if (_modeCacheValid && nowUtc - _modeCachedAtUtc < ModeCacheTtl)
                    return _cachedMode;

                // iiko mode is the PRIMARY source (rg-x7me-v373). The restaurant schedule is only the fallback
                // when the mode is unavailable. A read failure must not slow or break cooking-time assignment.
                bool? iikoMode = TryReadModeFromIiko();
                // Records the source for logging; false means the schedule decided the mode.
                _modeFromIiko = iikoMode.HasValue;
                _cachedMode = iikoMode ?? IsPeakBySchedule(localNow);
                _modeCacheValid = true;
                _modeCachedAtUtc = nowUtc;
                return _cachedMode;
            }
        }

        /// <summary>Mode straight from iiko - <c>DeliveryTerminalWorkload.IsTimePeak</c>. Returns null when
        /// there is no workload or when the read fails - callers then fall back to the schedule.</summary>
        private bool? TryReadModeFromIiko()
        {
            try
            {
                IDeliveryTerminalWorkload workload = PluginContext.Operations.CalculateDeliveryTerminalWorkload();
                if (workload == null)
                    return null;
                // A successful read after a logged failure re-arms the warning and logs the
                // recovery once.
                if (_iikoModeFailedLogged)
                { _iikoModeFailedLogged = false; LogInfo("[KitchenIndicators] Current kitchen mode is read from iiko again."); }
                return workload.IsTimePeak;
            }
            catch (Exception ex)
            {
                if (!_iikoModeFailedLogged)
                { _iikoModeFailedLogged = true; LogWarn($"[KitchenIndicators] Failed to read the current kitchen mode from iiko: {ex.Message}. Peak mode is determined by the peak-hours schedule. The message is logged once until the mode is read again."); }
                return null;
            }
        }

        /// <summary>Restaurant peak-hours schedule alone - the fallback when iiko mode is unavailable.</summary>
        private bool IsPeakBySchedule(DateTime localNow)
        {
            IReadOnlyList<ITimePeakInterval> intervals = GetTimePeakIntervals();
            // No schedule means normal mode, never peak.
            if (intervals == null || intervals.Count == 0)
                return false;

            DayOfWeek dow = localNow.DayOfWeek;
            TimeSpan now = localNow.TimeOfDay;
            foreach (ITimePeakInterval interval in intervals)
            {
                // Intervals with Begin at or after End are skipped, so an interval crossing
                // midnight, such as 22:00 to 02:00, never matches.
                if (interval == null || interval.Begin >= interval.End)
                    continue;
                if (interval.DaysOfWeek == null || !interval.DaysOfWeek.Contains(dow))
                    continue;
                // Begin is inclusive and End exclusive: with 12:00 to 14:00, 12:00 is peak and
                // 14:00 is not.
                if (now >= interval.Begin && now < interval.End)
                    return true;
            }
            return false;
        }

        public TimeSpan? TryGetPlannedNorm(IProduct product, bool isPeakMode)
        {
            if (product == null)
                return null;

            TimeSpan? productNorm = PickNorm(
                product.CookingTimeNormal,
                product.CookingTimePeak,
                isPeakMode);
            // The product card norm wins; the cooking-place-type norm is used only when the
            // product has no positive norm for the current mode.
            if (productNorm != null)
                return productNorm;

            ICookingPlaceType cookingPlaceType = product.CookingPlaceType;
            return cookingPlaceType == null
                ? null
                : PickNorm(cookingPlaceType.CookingTimeNormal, cookingPlaceType.CookingTimePeak, isPeakMode);
        }

        private static TimeSpan? PickNorm(TimeSpan? normal, TimeSpan? peak, bool isPeakMode)
        {
            // There is no cross-mode fallback: in peak mode a missing peak norm is not replaced by
            // the normal norm.
            TimeSpan? value = isPeakMode ? peak : normal;
            // A zero or negative norm counts as missing.
            return value != null && value.Value > TimeSpan.Zero
                ? value
                : null;
        }

        private IReadOnlyList<ITimePeakInterval> GetTimePeakIntervals()
        {
            lock (_lock)
            {
                DateTime nowUtc = DateTime.UtcNow;
                if (_cachedIntervals != null && nowUtc - _cachedAtUtc < ScheduleCacheTtl)
                    return _cachedIntervals;

                try
                {
                    IRestaurantKitchenSettings settings = PluginContext.Operations.GetRestaurantKitchenSettings();
                    // A null settings object or interval list is cached as an empty list, so the
                    // schedule is not re-read for 30 seconds.
                    _cachedIntervals = settings?.TimePeakIntervals ?? new List<ITimePeakInterval>();
                }
                catch (Exception ex)
                {
                    LogWarn($"[KitchenIndicators] Failed to read peak hours schedule: {ex.Message}. " +
                            "Normal cooking mode is used for all rows.");
                    // A read failure is also cached for the full TTL, so it is retried at most
                    // once per 30 seconds.
                    _cachedIntervals = new List<ITimePeakInterval>();
                }

                // The empty-schedule message is logged once for the life of this instance.
                if (_cachedIntervals.Count == 0 && !_emptyScheduleLogged)
                {
                    _emptyScheduleLogged = true;
                    LogInfo(
                        "[KitchenIndicators] Peak hours schedule is empty - all rows use the normal cooking norm " +
                        "(peak norm is not applied).");
                }

                _cachedAtUtc = nowUtc;
                return _cachedIntervals;
            }
        }

        private static void LogInfo(string message)
        {
            // Logging failures are swallowed so a broken logger cannot break mode or norm
            // resolution.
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
