using System;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Thrown when assembly charts cannot be loaded and no cached data is usable.
    /// Distinguishes "no recipes assembled" (empty list, expected) from
    /// "the chart source failed and we have no cache" (this exception).
    /// The underlying error is preserved on <see cref="Exception.InnerException"/>.
    /// </summary>
    public sealed class AssemblyChartUnavailableException : Exception
    {
        /// <summary>Stable error code surfaced to HTTP/KDS callers.</summary>
        public const string ErrorCode = "ASSEMBLY_CHART_SOURCE_UNAVAILABLE";

        /// <summary>
        /// Internal, so only this assembly raises it. The message is fixed and the cause is kept as
        /// InnerException.
        /// </summary>
        internal AssemblyChartUnavailableException(Exception inner)
            : base(
                "Unable to load assembly charts from iikoRMS and no cached data is available.",
                inner)
        {
        }
    }
}
