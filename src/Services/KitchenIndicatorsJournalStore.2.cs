/*
 * Exposes kitchen indicator row persistence by forwarding each call to a single KdsSqliteStorage
 * instance. Results and out values come straight from the storage, and the store adds no caching
 * or state of its own.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public sealed class KitchenIndicatorsJournalStore : IKitchenIndicatorsJournalStore
    {
        private readonly KdsSqliteStorage _storage;

        public KitchenIndicatorsJournalStore(KdsSqliteStorage storage)
        {
            // A storage is required, because every method uses it without further checks.
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        public bool TryLoadAll(out IReadOnlyList<KitchenIndicatorRowRecord> rows)
        {
            if (_storage.TryLoadAllKitchenIndicatorRows(out var loaded))
            {
                rows = loaded;
                return true;
            }

            // On failure the out list is null rather than empty, so callers must check the
            // returned flag first.
            rows = null;
            return false;
        }

        public bool SaveAll(IReadOnlyList<KitchenIndicatorRowRecord> rows)
        {
            return _storage.SaveAllKitchenIndicatorRows(rows);
        }

        public bool Delete(IReadOnlyCollection<string> keys)
        {
            return _storage.DeleteKitchenIndicatorRows(keys);
        }

        public bool TryDeleteOlderThan(DateTime cutoffUtc, out int deleted)
        {
            return _storage.TryDeleteKitchenIndicatorRowsOlderThan(cutoffUtc, out deleted);
        }
    }
}
