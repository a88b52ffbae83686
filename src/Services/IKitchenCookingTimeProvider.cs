using System;
using Brarovo.Front.Api.Data.Assortment;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Provides planned cooking times (norms) for products: normal vs peak hour.
    /// </summary>
    public interface IKitchenCookingTimeProvider
    {
        /// <summary>
        /// Returns true if the given local time is within peak mode.
        /// </summary>
        bool IsPeakModeNow(DateTime localNow);

        /// <summary>
        /// Returns planned cooking duration for the given peak mode, or null if not found.
        /// </summary>
        TimeSpan? TryGetPlannedNorm(IProduct product, bool isPeakMode);
    }
}
