/*
 * Filters repeated order change notifications by remembering the last accepted signature for each
 * order id. An incoming signature equal to the stored one only refreshes the last-seen time and is
 * rejected. A new or different signature replaces the entry and is accepted. The map is pruned
 * only when an insert pushes it past the limit, first by age and then by recency.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Deduplicates OnOrderChanged notifications by order id: only a changed order signature is forwarded.
    /// </summary>
    internal sealed class OrderChangeDeduplicator
    {
        internal const int DefaultMaxEntries = 4096;
        internal static readonly TimeSpan DefaultEntryTtl = TimeSpan.FromMinutes(30);

        private readonly ConcurrentDictionary<Guid, Entry> _entries = new ConcurrentDictionary<Guid, Entry>();
        private readonly int _maxEntries;
        private readonly TimeSpan _entryTtl;

        /// <summary>
        /// maxEntries must be positive, and a null TTL means the 30-minute default.
        /// </summary>
        public OrderChangeDeduplicator(int maxEntries = DefaultMaxEntries, TimeSpan? entryTtl = null)
        {
            if (maxEntries <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxEntries));
            }

            _maxEntries = maxEntries;
            _entryTtl = entryTtl ?? DefaultEntryTtl;
        }

        public int Count => _entries.Count;

        /// <summary>
        /// Returns true when the order with the given signature should be forwarded (first seen or changed), false when identical to the last one.
        /// </summary>
        public bool TryAccept(Guid orderId, string signature)
        {
            // An empty or null signature cannot be compared, so it is always accepted and nothing
            // is stored for it.
            if (string.IsNullOrEmpty(signature))
            {
                return true;
            }

            var now = DateTime.UtcNow;
            if (_entries.TryGetValue(orderId, out var existing) &&
                string.Equals(existing.Signature, signature, StringComparison.Ordinal))
            {
                existing.Touch(now);
                return false;
            }

            _entries[orderId] = new Entry(signature, now);
            PruneIfNeeded(now);
            return true;
        }

        public void Forget(Guid orderId)
        {
            _entries.TryRemove(orderId, out _);
        }

        public void Clear()
        {
            _entries.Clear();
        }

        private void PruneIfNeeded(DateTime now)
        {
            if (_entries.Count <= _maxEntries)
            {
                return;
            }

            // Remove expired entries first, then trim the least recently seen ones if still over capacity.
            var expiredThreshold = now - _entryTtl;
            // Enumerating a ConcurrentDictionary while removing from it does not throw, so expired
            // entries are removed in one pass.
            foreach (var kvp in _entries)
            {
                if (kvp.Value.LastSeenUtc < expiredThreshold)
                {
                    _entries.TryRemove(kvp.Key, out _);
                }
            }

            if (_entries.Count <= _maxEntries)
            {
                return;
            }

            // The oldest entries are dropped until the Math.Max(1, max / 2) most recently seen
            // remain. For example, with a max of 4096 and 4097 entries, 2049 are removed and 2048
            // are kept.
            var toRemove = Math.Max(1, _maxEntries / 2);
            foreach (var orderId in _entries.OrderBy(kvp => kvp.Value.LastSeenUtc).Take(_entries.Count - toRemove).Select(kvp => kvp.Key).ToList())
            {
                _entries.TryRemove(orderId, out _);
            }
        }

        private sealed class Entry
        {
            /// <summary>
            /// Ticks are kept as a long and accessed through Interlocked, so concurrent Touch calls
            /// and reads never see a torn 64-bit value.
            /// </summary>
            private long _lastSeenTicks;

            public Entry(string signature, DateTime lastSeenUtc)
            {
                Signature = signature;
                _lastSeenTicks = lastSeenUtc.Ticks;
            }

            public string Signature { get; }

            public DateTime LastSeenUtc => new DateTime(Interlocked.Read(ref _lastSeenTicks), DateTimeKind.Utc);

            public void Touch(DateTime now)
            {
                Interlocked.Exchange(ref _lastSeenTicks, now.Ticks);
            }
        }
    }
}
