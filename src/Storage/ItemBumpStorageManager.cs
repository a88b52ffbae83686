/*
 * Keeps bumped item records in a list in memory and mirrors every change to KdsSqliteStorage. Each
 * method takes the same lock, and reads return copies so callers can enumerate without holding it.
 * Writes update the cache and then storage inside that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKDS.Services;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public class ItemBumpStorageManager : IItemBumpStorageManager
    {
        public const string FileName = "ordersItems.json";

        private readonly KdsSqliteStorage _sqliteStorage;
        private List<BumpItemRecord> _cache;

        private readonly object _lock = new object();

        public ItemBumpStorageManager(KdsSqliteStorage sqliteStorage)
        {
            _sqliteStorage = sqliteStorage;
            // The constructor loads from storage without the lock, which is acceptable because no
            // other thread can reach the instance yet.
            _cache = _sqliteStorage.LoadAllBumpedItems();
        }

        public void SetData(List<BumpItemRecord> items)
        {
            lock (_lock)
            {
                // A null argument stores an empty list, which also overwrites everything
                // persisted. Otherwise the caller's list object itself becomes the cache.
                _cache = items ?? new List<BumpItemRecord>();
                _sqliteStorage.SaveAllBumpedItems(_cache);
            }
        }

        public IReadOnlyList<BumpItemRecord> GetData()
        {
            lock (_lock)
            {
                return _cache.ToList();
            }
        }

        public IReadOnlyList<BumpItemRecord> GetData(string screenCode)
        {
            lock (_lock)
            {
                // Exact string comparison: a null screenCode returns only records whose ScreenCode
                // is null.
                return _cache.Where(x => x.ScreenCode == screenCode).ToList();
            }
        }

        public void AddData(BumpItemRecord item)
        {
            lock (_lock)
            {
                // The cache is not checked for duplicates before adding.
                _cache.Add(item);
                _sqliteStorage.UpsertBumpedItem(item);
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                _sqliteStorage.SaveAllBumpedItems(_cache);
            }
        }

        public void RemoveAllData()
        {
            lock (_lock)
            {
                _cache = new List<BumpItemRecord>();
                _sqliteStorage.DeleteAllBumpedItems();
            }
        }

        public void RemoveAllata()
        {
            RemoveAllData();
        }

        public void Initialize()
        {
            lock (_lock)
            {
                // Replaces the cache with the storage contents, dropping anything in memory that
                // storage does not hold.
                _cache = _sqliteStorage.LoadAllBumpedItems();
            }
        }

        /// <summary>
        /// Does nothing; this class owns no disposable resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class BumpItemRecord
    {
        public Guid OrderId { get; set; }
        public Guid ItemId { get; set; }
        public string ScreenCode { get; set; }
        public DateTime DateTime { get; set; }
    }
}
