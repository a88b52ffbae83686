using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Bounded cache primitive extracted from
    /// <see cref="AssemblyChartService"/> so eviction / TTL / invalidation
    /// behaviour lives in one place.
    ///
    /// Concurrency model: entries live in a
    /// <see cref="ConcurrentDictionary{TKey,TValue}"/>; eviction captures
    /// a snapshot of the keys to remove before mutating.
    ///
    /// TTL: when <c>ttl</c> is null, <see cref="TryGet"/> never evicts on age.
    /// When TTL is set, entries with <c>_utcNow() - CreatedAt &gt;= ttl</c>
    /// are treated as a miss, while <see cref="GetLastKnown"/> still returns them.
    /// </summary>
    internal sealed class AssemblyChartCache<TValue> where TValue : class
    {
        private readonly int _maxEntries;
        private readonly TimeSpan? _ttl;
        private readonly Func<DateTime> _utcNow;
        private readonly ConcurrentDictionary<Guid, CacheEntry> _entries = new ConcurrentDictionary<Guid, CacheEntry>();

        /// <summary>
        /// The same clock drives both TTL and LRU order. With maxEntries of 0 or less, every add
        /// triggers eviction.
        /// </summary>
        public AssemblyChartCache(int maxEntries, TimeSpan? ttl, Func<DateTime> utcNow = null)
        {
            _maxEntries = maxEntries;
            _ttl = ttl;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Lookup by recipe id. Returns null when no entry exists, when
        /// the entry is marked <see cref="CacheEntry.Invalidated"/>, or
        /// when the entry is older than the configured <see cref="_ttl"/>.
        /// </summary>
        public TValue TryGet(Guid key)
        {
            if (_entries.TryGetValue(key, out var entry))
            {
                // Age counts from CreatedAt, not LastAccessed, so reads never extend an entry's
                // TTL.
                var age = _utcNow() - entry.CreatedAt;
                if (entry.Invalidated || (_ttl.HasValue && age >= _ttl.Value))
                {
                    // Expired or invalidated entries stay stored, so GetLastKnown can still return
                    // them.
                    return null;
                }

                // Refresh LastAccessed so frequently-reused recipes stay hot.
                entry.LastAccessed = _utcNow();
                return entry.Value;
            }
            return null;
        }

        /// <summary>
        /// Bounded add-or-update. After insertion, if <see cref="Count"/>
        /// exceeds <c>maxEntries</c>, an LRU eviction pass runs once.
        /// </summary>
        public void AddOrUpdate(Guid key, TValue value)
        {
            // Both paths build a new entry, so an update resets CreatedAt and clears Invalidated.
            _entries.AddOrUpdate(
                key,
                _ => new CacheEntry(value, _utcNow()),
                (_, __) => new CacheEntry(value, _utcNow()));

            // The count is checked after the insert, so the cache briefly holds one entry over the
            // limit.
            if (_entries.Count > _maxEntries)
            {
                EvictLru();
            }
        }

        /// <summary>
        /// Current entry count.
        /// </summary>
        public int Count => _entries.Count;

        /// <summary>
        /// Remove an entry outright. Used by failure paths that purge the
        /// entry rather than degrade it with <see cref="CacheEntry.Invalidated"/>.
        /// No-op if the entry does not exist.
        /// </summary>
        public void Remove(Guid key)
        {
            _entries.TryRemove(key, out _);
        }

        /// <summary>
        /// Build a new cache that contains copies of every entry with
        /// <see cref="CacheEntry.Invalidated"/> set to <c>true</c>. Used by
        /// the stale-cache degradation path to preserve last-known data
        /// without mutating the live cache. Other entry attributes
        /// (<see cref="CacheEntry.CreatedAt"/>, <see cref="CacheEntry.LastAccessed"/>)
        /// are preserved.
        /// </summary>
        public AssemblyChartCache<TValue> CreateInvalidatedCopy()
        {
            // The copy shares limits and clock, and holds the same value references; the live
            // cache is left untouched.
            var copy = new AssemblyChartCache<TValue>(_maxEntries, _ttl, _utcNow);
            foreach (var kvp in _entries)
            {
                copy._entries[kvp.Key] = new CacheEntry(kvp.Value.Value, kvp.Value.CreatedAt)
                {
                    Invalidated = true,
                    LastAccessed = kvp.Value.LastAccessed,
                };
            }
            return copy;
        }

        /// <summary>
        /// Look up a recipe's chart without TTL / Invalidated / age checks.
        ///
        /// Always refreshes <see cref="CacheEntry.LastAccessed"/> on hit so
        /// frequently-used recipes remain hot for LRU eviction.
        ///
        /// Returns null when the entry does not exist.
        /// </summary>
        public TValue GetLastKnown(Guid key)
        {
            if (!_entries.TryGetValue(key, out var entry))
                return null;

            entry.LastAccessed = _utcNow();
            return entry.Value;
        }

        private void EvictLru()
        {
            // For example, 100 entries evict 10 and 5 entries evict 1. The newly added entry has
            // the latest LastAccessed, so it goes last.
            var batch = Math.Max(1, _maxEntries / 10);

            // ToList fixes the key list before any removal.
            var keysToRemove = _entries
                .OrderBy(kvp => kvp.Value.LastAccessed)
                .Take(batch)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in keysToRemove)
            {
                _entries.TryRemove(key, out _);
            }

            if (keysToRemove.Count > 0)
            {
                PluginContext.Log.Info(string.Format(
                    "[AssemblyChartCache] LRU evicted {0} entries, remaining: {1}",
                    keysToRemove.Count, _entries.Count));
            }
        }

        private sealed class CacheEntry
        {
            public readonly TValue Value;
            public readonly DateTime CreatedAt;
            /// <summary>
            /// Only LastAccessed and Invalidated change after construction.
            /// </summary>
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
