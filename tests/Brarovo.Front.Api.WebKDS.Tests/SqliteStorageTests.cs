using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.WebKDS.Models.Balancing;
using Brarovo.Front.Api.WebKDS.Storage;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Brarovo.Front.Api.WebKDS.Tests
{
    public class SqliteStorageTests
    {
        private static long Scalar(string dataDir, string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(dataDir, "kds.db")))
                return connection.ExecuteScalar<long>(sql);
        }

        [Fact]
        public void NewFileGetsTheCurrentSchema()
        {
            var dir = TestHost.NewContext();
            // Only the constructor runs here, so creating the schema at version 4 with nine tables
            // must happen during construction.
            new KdsSqliteStorage();

            Assert.Equal(4, Scalar(dir, "PRAGMA user_version"));
            Assert.Equal(9, Scalar(dir, "SELECT count(*) FROM sqlite_master WHERE type='table'"));
        }

        [Fact]
        public void VersionTwoFileIsMigratedAndKeepsItsRows()
        {
            var dir = TestHost.NewContext();
            var orderId = Guid.NewGuid();
            // Hand-builds a version-2 file whose balance_assignments table has no DishCount
            // column, with one row for orderId.
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(dir, "kds.db")))
            {
                connection.Execute(@"CREATE TABLE balance_assignments (KitchenOrderId TEXT NOT NULL, ItemId TEXT NOT NULL,
                    CookingPlaceId TEXT NOT NULL, QueueTypeId TEXT NOT NULL, QueueCode TEXT NOT NULL, QueueId TEXT NOT NULL,
                    CreatedAt TEXT NOT NULL, PRIMARY KEY (KitchenOrderId, ItemId, QueueTypeId));
                    INSERT INTO balance_assignments VALUES (@Id, @Item, @Place, 'type', 'Q1', 'q1', '2026-01-01T00:00:00Z');
                    PRAGMA user_version = 2;", new { Id = orderId.ToString(), Item = Guid.NewGuid().ToString(), Place = Guid.NewGuid().ToString() });
            }

            var storage = new KdsSqliteStorage();

            Assert.Equal(4, Scalar(dir, "PRAGMA user_version"));
            // The version-2 row had no DishCount, so the value of 1 can only come from the
            // migration; rows are grouped under the KitchenOrderId parsed back into a Guid.
            var assignment = Assert.Single(storage.LoadAllAssignmentsGrouped()[orderId]);
            Assert.Equal("Q1", assignment.QueueCode);
            Assert.Equal(1, assignment.DishCount);
        }

        [Fact]
        public void UnknownVersionIsRecreated()
        {
            var dir = TestHost.NewContext();
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(dir, "kds.db")))
                connection.Execute("CREATE TABLE stale (x TEXT); PRAGMA user_version = 1;");

            new KdsSqliteStorage();

            Assert.Equal(0, Scalar(dir, "SELECT count(*) FROM sqlite_master WHERE name='stale'"));
            Assert.Equal(4, Scalar(dir, "PRAGMA user_version"));
        }

        [Fact]
        public void BumpsAreSavedReadAndCleanedUpByAgeWhateverTheTimeZone()
        {
            // A UTC+5 zone makes local and UTC clocks differ by hours. Recent is stored 2h and old
            // 4h back in local time, and the cutoff is 3h back in UTC. If local times were
            // compared as if they were UTC, both would sit after the cutoff and nothing would be
            // deleted.
            var oldTz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Yekaterinburg");
            // Makes .NET reread TZ; the finally block restores the variable and clears the cache
            // again.
            TimeZoneInfo.ClearCachedData();
            try
            {
                TestHost.NewContext();
                var storage = new KdsSqliteStorage();
                var recent = new BumpOrderRecord { OrderId = Guid.NewGuid(), ScreenCode = "HOT", DateTime = DateTime.Now.AddHours(-2) };
                var old = new BumpOrderRecord { OrderId = Guid.NewGuid(), ScreenCode = "HOT", DateTime = DateTime.Now.AddHours(-4) };
                storage.UpsertBumpedOrder(recent);
                storage.UpsertBumpedOrder(old);
                // The bumped item belongs to recent, so the age cleanup must keep it.
                storage.UpsertBumpedItem(new BumpItemRecord { OrderId = recent.OrderId, ItemId = Guid.NewGuid(), ScreenCode = "HOT", DateTime = recent.DateTime });

                Assert.Equal(2, storage.LoadAllBumpedOrders().Count);
                Assert.Equal(recent.OrderId, storage.LoadAllBumpedItems().Single().OrderId);

                var deleted = storage.DeleteBumpsOlderThan(DateTime.UtcNow.AddHours(-3));

                // Only the old order is past the cutoff, so the returned count is 1.
                Assert.Equal(1, deleted);
                Assert.Equal(recent.OrderId, storage.LoadAllBumpedOrders().Single().OrderId);
                Assert.Single(storage.LoadAllBumpedItems());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", oldTz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void MultiWorkshopStateRoundTrips()
        {
            TestHost.NewContext();
            IMultiWorkshopStore store = new KdsSqliteStorage();

            // Null before any save; the second save replaces the first, and a new storage instance
            // reads it back from the file.
            Assert.Null(store.LoadMultiWorkshopState());
            store.SaveMultiWorkshopState("{\"a\":1}");
            store.SaveMultiWorkshopState("{\"a\":2}");

            Assert.Equal("{\"a\":2}", new KdsSqliteStorage().LoadMultiWorkshopState());
        }
    }
}
