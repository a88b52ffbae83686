/*
 * Supplies kitchen cooking-time settings that never vary. Peak mode is always off and no planned
 * norm is returned for any product, so callers get null and must handle it.
 */
using System;
using System.Collections.Concurrent;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public sealed class DefaultKitchenCookingTimeProvider : IKitchenCookingTimeProvider
    {
        public DefaultKitchenCookingTimeProvider()
        {
            // This is logged once per constructed instance, so the log records why planned norms
            // are absent.
            LogInfo(
                "[KitchenIndicators] Planned cooking norm source: NOT AVAILABLE in this API version " +
                "(no IProduct.CookingTimeNormal/CookingTimePeak and no cooking place type norm). Rows that " +
                "are not started yet (ready-to-cook rows) are counted by the row norm only; peak cooking mode is not applied.");
        }

        public bool IsPeakModeNow(DateTime localNow)
        {
            return false;
        }

        public TimeSpan? TryGetPlannedNorm(Data.Assortment.IProduct product, bool isPeakMode)
        {
            return null;
        }

        /// <summary>
        /// Exceptions from the log call are swallowed so that a logging failure cannot break
        /// construction.
        /// </summary>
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
    }
}
