using System;
using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// <see cref="IKitchenIndicatorsJournalStore"/> adapter over <see cref="KdsSqliteStorage"/>.
    ///
    /// <para>Kept as a thin adapter so <see cref="KitchenIndicatorsService"/> depends only on the small
    /// persistence interface and on the data <c>record</c> — never on SQL or the storage internals.</para>
    /// </summary>
    public sealed class KitchenIndicatorsJournalStore : IKitchenIndicatorsJournalStore
    {
        private readonly KdsSqliteStorage _storage;

        public KitchenIndicatorsJournalStore(KdsSqliteStorage storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        /// <summary>
        /// On failure rows is null, not an empty list, so callers must check the return value
        /// before using rows.
        /// </summary>
        public bool TryLoadAll(out IReadOnlyList<KitchenIndicatorRowRecord> rows)
        {
            if (_storage.TryLoadAllKitchenIndicatorRows(out var loaded))
            {
                // The storage's list is passed through as is.
                rows = loaded;
                return true;
            }
            rows = null;
            return false;
        }

        /// <summary>
        /// Pass-through: the meaning of the result and how null or empty input is handled belong to
        /// the storage.
        /// </summary>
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
            // deleted is whatever the storage reports; this adapter never sets it.
            return _storage.TryDeleteKitchenIndicatorRowsOlderThan(cutoffUtc, out deleted);
        }
    }
}
