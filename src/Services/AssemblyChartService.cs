using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.WebKDS.Models;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Exposes state needed by the KDS HTTP handler to distinguish a genuinely empty
    /// assembly-chart list (HTTP 200: normal latency or fast, deterministic RmsException 500)
    /// from source-unavailable refresh failures (HTTP 200 stale OR HTTP 502 no cache).
    /// </summary>
    internal sealed class AssemblyChartRefreshContext
    {
        private readonly Stopwatch _elapsed = Stopwatch.StartNew();

        /// <summary>
        /// Fixed 15-second budget measured from context creation; becomes negative once exceeded.
        /// </summary>
        internal TimeSpan RemainingWait => TimeSpan.FromSeconds(15) - _elapsed.Elapsed;

        internal AssemblyChartService.CacheState Cache;
        internal readonly Dictionary<Guid, IReadOnlyList<IAssemblyChart>> Charts = new Dictionary<Guid, IReadOnlyList<IAssemblyChart>>();
        internal readonly Dictionary<Guid, ExceptionDispatchInfo> Errors = new Dictionary<Guid, ExceptionDispatchInfo>();

        /// <summary>True when the HTTP 200 response was assembled from cached fallback data.</summary>
        public bool IsStale { get; internal set; }

        /// <summary>True when charts did not come from a confirmed authoritative response.</summary>
        public bool IsPartial { get; internal set; }

        /// <summary>Error code reported when the response is stale or partial; null otherwise.</summary>
        public string RefreshError => IsStale || IsPartial ? AssemblyChartUnavailableException.ErrorCode : null;

        /// <summary>Whether the recipes API is available; defaults to <c>true</c>.</summary>
        public bool RecipesApiAvailable { get; internal set; } = true;
    }

    /// <summary>HTTP 502 ASSEMBLY_CHART_SOURCE_UNAVAILABLE mapping.</summary>
    public sealed class AssemblyChartUnavailableException : Exception
    {
        /// <summary>
        /// Error code reported in RefreshError for stale or partial responses and for the no-cache
        /// failure.
        /// </summary>
        public const string ErrorCode = "ASSEMBLY_CHART_SOURCE_UNAVAILABLE";

        internal AssemblyChartUnavailableException(Exception inner)
            : base("Unable to load assembly charts from braratroRMS and no cached data is available.", inner)
        {
        }
    }
    /// <summary>
    /// Size-bounded cache keyed by id, with optional time-to-live and LRU eviction.
    /// </summary>
    internal sealed class AssemblyChartCache<TValue> where TValue : class
    {
        private readonly int _maxEntries;
        private readonly TimeSpan? _ttl;
        private readonly Func<DateTime> _utcNow;
        private readonly ConcurrentDictionary<Guid, CacheEntry> _entries = new ConcurrentDictionary<Guid, CacheEntry>();

        public AssemblyChartCache(int maxEntries, TimeSpan? ttl, Func<DateTime> utcNow = null)
        {
            _maxEntries = maxEntries;
            _ttl = ttl;
            // Clock is injectable so expiry and LRU order can be driven by tests.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public TValue TryGet(Guid key)
        {
            if (_entries.TryGetValue(key, out var entry))
            {
                var age = _utcNow() - entry.CreatedAt;
                // Invalidated or expired entries read as misses but stay stored, so GetLastKnown
                // can still serve them as fallback.
                if (entry.Invalidated || (_ttl.HasValue && age >= _ttl.Value))
                {
                    return null;
                }

                // Only successful reads refresh LastAccessed, which drives LRU eviction.
                entry.LastAccessed = _utcNow();
                return entry.Value;
            }

            return null;
        }

        public void AddOrUpdate(Guid key, TValue value)
        {
            _entries.AddOrUpdate(
                key,
                _ => new CacheEntry(value, _utcNow()),
                (_, __) => new CacheEntry(value, _utcNow()));

            // Count and eviction are not atomic with the add, so concurrent writers may briefly
            // exceed the limit or evict more.
            if (_entries.Count > _maxEntries)
            {
                EvictLru();
            }
        }

        public int Count => _entries.Count;

        /// <summary>
        /// Ignores TTL and invalidation; returns whatever value is stored, for stale fallback.
        /// </summary>
        public TValue GetLastKnown(Guid key)
        {
            if (!_entries.TryGetValue(key, out var entry)) return null;
            entry.LastAccessed = _utcNow();
            return entry.Value;
        }
        public void Remove(Guid key)
        {
            _entries.TryRemove(key, out _);
        }

        public AssemblyChartCache<TValue> CreateInvalidatedCopy()
        {
            var clone = new AssemblyChartCache<TValue>(_maxEntries, _ttl, _utcNow);
            foreach (var entry in _entries)
            {
                // Copies keep original CreatedAt and LastAccessed but are marked invalidated, so
                // TryGet misses while GetLastKnown still returns them.
                clone._entries[entry.Key] = new CacheEntry(entry.Value.Value, entry.Value.CreatedAt)
                {
                    Invalidated = true,
                    LastAccessed = entry.Value.LastAccessed,
                };
            }

            return clone;
        }
        /// <summary>
        /// Evicts the 10% least recently accessed entries when the cache exceeds its max size.
        /// </summary>
        private void EvictLru()
        {
            // Evicts a tenth of the limit, at least one; for example maxEntries 50 evicts 5,
            // maxEntries 5 evicts 1.
            var evictCount = Math.Max(1, _maxEntries / 10);

            var lruKeys = _entries
                .OrderBy(kvp => kvp.Value.LastAccessed)
                .Take(evictCount)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in lruKeys)
            {
                _entries.TryRemove(key, out _);
            }

            if (lruKeys.Count > 0)
            {
                PluginContext.Log.Info($"[AssemblyChartCache] LRU evicted {lruKeys.Count} entries, remaining: {_entries.Count}");
            }
        }

        private sealed class CacheEntry
        {
            public readonly TValue Value;
            public readonly DateTime CreatedAt;
            public DateTime LastAccessed;
            public bool Invalidated;

            public CacheEntry(TValue value, DateTime now)
            {
                Value = value;
                CreatedAt = now;
                LastAccessed = now;
            }
        }
    }
}
