using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Brarovo.Front.Api.Data.Assortment;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Outcome of a refresh scan.
    ///
    ///   fresh     — IsStale=false, IsPartial=false, RefreshError=null.
    ///
    ///   stale     — IsStale=true, RefreshError="ASSEMBLY_CHART_SOURCE_UNAVAILABLE".
    ///
    ///   partial   — IsPartial=true, RefreshError="ASSEMBLY_CHART_SOURCE_UNAVAILABLE".
    /// </summary>
    internal sealed class AssemblyChartRefreshContext
    {
        internal AssemblyChartService.CacheState Cache;

        /// <summary>
        /// Stopping clock started at refresh construction.
        /// </summary>
        private readonly Stopwatch _elapsed = Stopwatch.StartNew();

        /// <summary>
        /// Time remaining inside the 15 s hard deadline.
        /// </summary>
        internal TimeSpan RemainingWait => TimeSpan.FromSeconds(15) - _elapsed.Elapsed;

        /// <summary>
        /// True when a stale cache was served because the refresh failed.
        /// </summary>
        public bool IsStale { get; internal set; }

        /// <summary>
        /// True when the scan reached completion but at least one recipe's
        /// chart fetch failed.
        /// </summary>
        public bool IsPartial { get; internal set; }

        /// <summary>
        /// Per-recipe chart results.
        /// </summary>
        internal readonly Dictionary<Guid, System.Collections.Generic.IReadOnlyList<IAssemblyChart>> Charts
            = new Dictionary<Guid, System.Collections.Generic.IReadOnlyList<IAssemblyChart>>();

        /// <summary>
        /// Keyed by recipe id; ExceptionDispatchInfo keeps the original stack trace for a later
        /// rethrow.
        /// </summary>
        internal readonly Dictionary<Guid, ExceptionDispatchInfo> Errors
            = new Dictionary<Guid, ExceptionDispatchInfo>();

        public bool RecipesApiAvailable { get; internal set; } = true;

        /// <summary>
        /// Error code when the scan was stale or partial; null when the scan
        /// completed cleanly.
        /// </summary>
        public string RefreshError
            => (IsStale || IsPartial) ? "ASSEMBLY_CHART_SOURCE_UNAVAILABLE" : null;
    }
}
