/*
 * Keeps bumped order records in memory and mirrors each change to KdsSqliteStorage under one lock.
 * Reads return copies. A record whose ScreenCode is null is returned for every screen. RemoveData
 * deletes from storage only when the cache actually held a matching record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKDS.Services;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public class OrderBumpStorageManager : IOrderBumpStorageManager
    {
        public const string FileName = "orders.json";

        private readonly KdsSqliteStorage _sqliteStorage;
        private List<BumpOrderRecord> _cache;

        private readonly object _lock = new object();

        public OrderBumpStorageManager(KdsSqliteStorage sqliteStorage)
        {
            _sqliteStorage = sqliteStorage;
            _cache = _sqliteStorage.LoadAllBumpedOrders();
        }

        public void SetData(List<BumpOrderRecord> items)
        {
            lock (_lock)
            {
                _cache = items ?? new List<BumpOrderRecord>();
                _sqliteStorage.SaveAllBumpedOrders(_cache);
            }
        }

        public IReadOnlyList<BumpOrderRecord> GetData()
        {
            lock (_lock)
            {
                return _cache.ToList();
            }
        }

        public IReadOnlyList<BumpOrderRecord> GetData(string screenCode)
        {
            lock (_lock)
            {
                // For example, with records (A, null) and (B, "k2"), asking for "k1" returns only
                // A.
                return _cache.Where(x => x.ScreenCode == null || x.ScreenCode == screenCode).ToList();
            }
        }

        public void AddData(BumpOrderRecord item)
        {
            lock (_lock)
            {
                // The cache is not checked for duplicates before adding.
                _cache.Add(item);
                _sqliteStorage.UpsertBumpedOrder(item);
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                _sqliteStorage.SaveAllBumpedOrders(_cache);
            }
        }

        public void RemoveData(Guid orderId, string screenCode)
        {
            lock (_lock)
            {
                // Both fields must match, so (A, null) is not removed by RemoveData(A, "k1").
                // Every matching duplicate in the cache is removed.
                var removed = _cache.RemoveAll(x => x.OrderId == orderId && x.ScreenCode == screenCode);
                // Storage is touched only when the cache held a match, so records that exist only
                // in storage are left there.
                if (removed > 0)
                {
                    _sqliteStorage.DeleteBumpedOrder(orderId, screenCode);
                }
            }
        }

        public void RemoveAllData()
        {
            lock (_lock)
            {
                _cache = new List<BumpOrderRecord>();
                _sqliteStorage.DeleteAllBumpedOrders();
            }
        }

        public void RemoveAllata()
        {
            // Forwards to RemoveAllData.
            RemoveAllData();
        }

        public void Initialize()
        {
            lock (_lock)
            {
                // Replaces the cache with the storage contents, dropping anything in memory that
                // storage does not hold.
                _cache = _sqliteStorage.LoadAllBumpedOrders();
            }
        }

        public void Dispose()
        {
        }
    }

    public class BumpOrderRecord
    {
        public Guid OrderId { get; set; }
        public string ScreenCode { get; set; }
        public DateTime DateTime { get; set; }
    }
}
