using System;
using Brarovo.Front.Api.Data.Assortment;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Default planned-cooking-norm provider.
    ///
    /// <para>It supplies no planned norm for any product and never reports peak cooking mode.
    /// Another implementation of <see cref="IKitchenCookingTimeProvider"/> can replace it without
    /// touching the service layer.</para>
    /// </summary>
    public sealed class DefaultKitchenCookingTimeProvider : IKitchenCookingTimeProvider
    {
        /// <summary>
        /// Each instance logs once that no planned norms exist.
        /// </summary>
        public DefaultKitchenCookingTimeProvider()
        {
            LogInfo("[KitchenIndicators] Planned cooking norm source: NOT AVAILABLE in this API version " +
                    "(no IProduct.CookingTimeNormal/CookingTimePeak and no cooking place type norm). " +
                    "Rows that are not started yet (ready-to-cook rows) are counted by the row norm only; " +
                    "peak cooking mode is not applied.");
        }

        public bool IsPeakModeNow(DateTime localNow)
        {
            // Always false, so peak-mode norms are never selected.
            return false;
        }

        public TimeSpan? TryGetPlannedNorm(IProduct product, bool isPeakMode)
        {
            // Returns null for every product, null included, whatever isPeakMode is. Callers must
            // read null as "no planned norm".
            return null;
        }

        private static void LogInfo(string message)
        {
            try { PluginContext.Log.Info(message); }
            catch { /* logger unavailable */ }
        }
    }
}
