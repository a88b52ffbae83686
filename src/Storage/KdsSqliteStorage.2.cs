using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Models.Balancing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    /// <summary>
    /// Instance state is only the two strings fixed in the constructor, so calls share nothing in
    /// memory; overlapping calls from several threads meet only in the database file, where SQLite
    /// locking and the busy timeout set in CreateConnection decide who waits.
    /// </summary>
    public class KdsSqliteStorage
    {
        /// <summary>
        /// Dapper fills these properties by matching column names, so each name must stay equal to
        /// its column in TryCreateSchema for the SELECT * queries to populate it. GUIDs and
        /// timestamps are TEXT columns and arrive as strings that are parsed during mapping;
        /// CreatedAt is read but not copied into BalanceAssignment.
        /// </summary>
        private class BalanceAssignmentRow
        {
            public string KitchenOrderId { get; set; }
            public string ItemId { get; set; }
            public string CookingPlaceId { get; set; }
            public string QueueTypeId { get; set; }
            public string QueueCode { get; set; }
            public string QueueId { get; set; }
            public string CreatedAt { get; set; }
        }

        /// <summary>
        /// BumpedAt holds the string written by DateTime.ToString("O") and is parsed back with
        /// DateTime.Parse on load.
        /// </summary>
        private class BumpedOrderRow
        {
            public string OrderId { get; set; }
            public string ScreenCode { get; set; }
            public string BumpedAt { get; set; }
        }

        private class BumpedItemRow
        {
            public string OrderId { get; set; }
            public string ItemId { get; set; }
            public string ScreenCode { get; set; }
            public string BumpedAt { get; set; }
        }

        /// <summary>
        /// UpdatedAt is read with the row but LoadAllVirtualStatuses does not pass it on; it only
        /// records the time of the last upsert in the table.
        /// </summary>
        private class VirtualStatusRow
        {
            public string OrderId { get; set; }
            public string ScreenCode { get; set; }
            public int Status { get; set; }
            public string UpdatedAt { get; set; }
        }

        /// <summary>
        /// Active and IsSynced are INTEGER 0/1 columns, since SQLite has no boolean type; loaders
        /// treat any nonzero value as true and writers store 1 or 0.
        /// </summary>
        private class ScreenActivityRow
        {
            public string ScreenGuid { get; set; }
            public string ScreenCode { get; set; }
            public int Active { get; set; }
            public string ActiveChangedAt { get; set; }
            public int IsSynced { get; set; }
        }

        /// <summary>
        /// Same layout as ScreenActivityRow without a screen code; the row is keyed by QueueGuid
        /// alone.
        /// </summary>
        private class QueueActivityRow
        {
            public string QueueGuid { get; set; }
            public int Active { get; set; }
            public string ActiveChangedAt { get; set; }
            public int IsSynced { get; set; }
        }

        private const int SchemaVersion = 2;

        /// <summary>
        /// Holds only the data source, so other options keep Microsoft.Data.Sqlite defaults, under
        /// which opening a path that doesn't exist creates the file.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Kept apart from the connection string because the damaged-database branch deletes the
        /// file by this path and the log lines name it.
        /// </summary>
        private readonly string _dbPath;

        public KdsSqliteStorage()
        {
            // The directory comes from the host integration each time an instance is built, and
            // the schema check runs synchronously here, so constructing the storage already
            // touches the disk.
            var storagePath = PluginContext.Integration.GetDataStorageDirectoryPath();
            _dbPath = Path.Combine(storagePath, "kds.db");
            _connectionString = $"Data Source={_dbPath}";

            InitializeDatabase();
        }

        /// <summary>
        /// Besides the read-error case, there are four outcomes: a matching version with a working
        /// schema returns at once; a different version, including 0 on a new file, drops all tables
        /// and recreates them; a matching version whose schema can't be created deletes the file
        /// and starts over; a failed recreate logs and leaves the database without the version
        /// stamp. For example, a file stamped 1 takes the drop path and ends stamped 2.
        /// </summary>
        private void InitializeDatabase()
        {
            // A read error yields -1, and the file is left as it is until the next start.
            int currentVersion = GetUserVersion();
            if (currentVersion < 0)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] Cannot read user_version of {_dbPath}; leaving the database as it is.");
                return;
            }
            // With equal versions the CREATE ... IF NOT EXISTS statements change nothing on intact
            // tables but still add any table that has gone missing, and an exception here marks
            // the file as unusable.
            if (currentVersion == SchemaVersion && TryCreateSchema())
                return;

            // A brand-new file reports user_version 0, so it also comes this way; DropAllTables
            // then finds no tables and logs a count of 0.
            if (currentVersion != SchemaVersion)
            {
                PluginContext.Log.Info($"[KdsSqliteStorage] Schema version mismatch: db={currentVersion}, expected={SchemaVersion}. Recreating tables.");
                DropAllTables();
            }
            else
            {
                // Reached only when the versions match yet schema creation threw, so the file
                // itself is treated as damaged and removed instead of having its tables dropped.
                PluginContext.Log.Warn($"[KdsSqliteStorage] Schema init failed, recreating {_dbPath}");
                try
                {
                    // Pooled connections keep the file open after Dispose; clearing the pools
                    // closes them so File.Delete isn't blocked by this process's own handles.
                    SqliteConnection.ClearAllPools();
                    if (File.Exists(_dbPath))
                        File.Delete(_dbPath);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"[KdsSqliteStorage] Cannot delete corrupt db: {ex}");
                    // Without a deleted file there is nothing fresh to build on, so setup stops
                    // and later calls run against the existing file and log their own errors.
                    return;
                }
            }

            if (!TryCreateSchema())
            {
                PluginContext.Log.Error("[KdsSqliteStorage] Schema init failed even on fresh db. SQLite will be unavailable.");
                return;
            }

            // The version is stamped only after the tables exist, so a start that fails before
            // this point repeats the drop or recreate on the next run.
            SetUserVersion(SchemaVersion);
        }

        /// <summary>
        /// user_version is an integer kept in the database header and reads 0 until it is set;
        /// ExecuteScalar&lt;int&gt; returns it directly.
        /// </summary>
        private int GetUserVersion()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    return connection.ExecuteScalar<int>("PRAGMA user_version");
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// A failed write is only logged; the file keeps its old version, so the next start again
        /// sees a mismatch and drops the tables.
        /// </summary>
        private void SetUserVersion(int version)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // PRAGMA user_version принимает только литералы (не параметры), версия — заведомо int из кода.
                    connection.Execute($"PRAGMA user_version = {version}");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] Failed to set user_version: {ex}");
            }
        }

        /// <summary>
        /// Lists user tables from sqlite_master, skipping the sqlite_-prefixed internal ones that
        /// SQLite won't let you drop, and drops each in turn; indexes go with their tables. The
        /// bracket quoting keeps names with unusual characters valid in the statement.
        /// </summary>
        private void DropAllTables()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // ToList finishes reading sqlite_master before any DROP runs on the same
                    // connection.
                    var tables = connection.Query<string>(
                        "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'"
                    ).ToList();

                    foreach (var table in tables)
                    {
                        connection.Execute($"DROP TABLE IF EXISTS [{table}]");
                    }

                    PluginContext.Log.Info($"[KdsSqliteStorage] Dropped {tables.Count} tables: {string.Join(", ", tables)}");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DropAllTables failed: {ex}");
            }
        }

        /// <summary>
        /// Runs every statement as one command text, which Microsoft.Data.Sqlite executes in order;
        /// each uses IF NOT EXISTS, so rerunning on an up-to-date file is harmless. Returns false
        /// instead of throwing so InitializeDatabase can choose the recovery path.
        /// </summary>
        private bool TryCreateSchema()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // Each primary key here is the conflict target of an upsert below:
                    // (KitchenOrderId, ItemId, QueueTypeId) for assignments, (OrderId, ScreenCode)
                    // for bumped orders and statuses, (OrderId, ItemId, ScreenCode) for bumped
                    // items, ScreenCode for screen activity and QueueGuid for queue activity.
                    // Existing tables are never altered, so changing a key or column needs a
                    // matching ON CONFLICT clause and a SchemaVersion bump.
                    connection.Execute(@"
                        CREATE TABLE IF NOT EXISTS balance_assignments (
                            KitchenOrderId TEXT NOT NULL,
                            ItemId         TEXT NOT NULL,
                            CookingPlaceId TEXT NOT NULL,
                            QueueTypeId    TEXT NOT NULL,
                            QueueCode      TEXT NOT NULL,
                            QueueId        TEXT NOT NULL,
                            CreatedAt      TEXT NOT NULL,
                            PRIMARY KEY (KitchenOrderId, ItemId, QueueTypeId)
                        );

                        CREATE INDEX IF NOT EXISTS idx_balance_created 
                            ON balance_assignments(CreatedAt);

                        CREATE TABLE IF NOT EXISTS bumped_orders (
                            OrderId    TEXT NOT NULL,
                            ScreenCode TEXT NOT NULL,
                            BumpedAt   TEXT NOT NULL,
                            PRIMARY KEY (OrderId, ScreenCode)
                        );

                        CREATE TABLE IF NOT EXISTS bumped_items (
                            OrderId    TEXT NOT NULL,
                            ItemId     TEXT NOT NULL,
                            ScreenCode TEXT NOT NULL,
                            BumpedAt   TEXT NOT NULL,
                            PRIMARY KEY (OrderId, ItemId, ScreenCode)
                        );

                        CREATE TABLE IF NOT EXISTS virtual_order_statuses (
                            OrderId    TEXT NOT NULL,
                            ScreenCode TEXT NOT NULL,
                            Status     INTEGER NOT NULL,
                            UpdatedAt  TEXT NOT NULL,
                            PRIMARY KEY (OrderId, ScreenCode)
                        );

                        CREATE TABLE IF NOT EXISTS screen_activity (
                            ScreenGuid      TEXT NOT NULL,
                            ScreenCode      TEXT NOT NULL PRIMARY KEY,
                            Active          INTEGER NOT NULL DEFAULT 1,
                            ActiveChangedAt TEXT NOT NULL,
                            IsSynced        INTEGER NOT NULL DEFAULT 0
                        );

                        CREATE TABLE IF NOT EXISTS queue_activity (
                            QueueGuid       TEXT NOT NULL PRIMARY KEY,
                            Active          INTEGER NOT NULL DEFAULT 1,
                            ActiveChangedAt TEXT NOT NULL,
                            IsSynced        INTEGER NOT NULL DEFAULT 0
                        );
                    ");
                }

                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] Schema creation failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose; every method here
        /// wraps it in using.
        /// </summary>
        private SqliteConnection CreateConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // WAL mode is stored in the database file and stays on once set, letting readers run
            // alongside one writer; busy_timeout applies per connection and makes a locked
            // database wait up to 3000 ms before the call fails with a busy error that the
            // caller's catch then logs.
            connection.Execute("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=3000;");
            return connection;
        }

        #region Balance Assignments

        /// <summary>
        /// Groups every stored row by kitchen order. For example, rows (O1, I1, qtA), (O1, I2, qtA)
        /// and (O2, I3, qtB) give two keys: O1 with two assignments and O2 with one. An empty table
        /// gives an empty dictionary.
        /// </summary>
        public Dictionary<Guid, List<BalanceAssignment>> LoadAllAssignmentsGrouped()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // ToList reads all rows before the connection closes; the grouping then runs
                    // on the in-memory list.
                    var rows = connection.Query<BalanceAssignmentRow>("SELECT * FROM balance_assignments")
                        .ToList();

                    // Guid.Parse throws on any malformed id, and one bad row sends the whole load
                    // to the catch below, which returns an empty dictionary. IsFinished is not
                    // stored, so every loaded assignment starts as not finished.
                    return rows
                        .GroupBy(r => Guid.Parse(r.KitchenOrderId))
                        .ToDictionary(g => g.Key, g => g.Select(r => new BalanceAssignment
                        {
                            ItemId = Guid.Parse(r.ItemId),
                            CookingPlaceId = Guid.Parse(r.CookingPlaceId),
                            QueueTypeId = r.QueueTypeId,
                            QueueCode = r.QueueCode,
                            QueueId = r.QueueId,
                            IsFinished = false
                        }).ToList());
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllAssignmentsGrouped failed: {ex}");
                return new Dictionary<Guid, List<BalanceAssignment>>();
            }
        }

        /// <summary>
        /// Writes each assignment for one kitchen order as an insert, or as an update of the row
        /// with the same (order, item, queue type) key. Rows of the same order that aren't in the
        /// list are left in place; DeleteAssignments is what removes them.
        /// </summary>
        public void UpsertAssignments(Guid kitchenOrderId, List<BalanceAssignment> assignments)
        {
            // Null or empty input returns before any connection is opened, so calling with nothing
            // to save does not clear the order.
            if (assignments == null || assignments.Count == 0)
                return;

            try
            {
                // All rows go through one transaction, so the order's assignments are saved
                // together or not at all.
                using (var connection = CreateConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    var orderIdStr = kitchenOrderId.ToString();
                    // One UTC timestamp for the whole batch, in round-trip "O" form, so every row
                    // touched by this call shares the same CreatedAt.
                    var createdAt = DateTime.UtcNow.ToString("O");

                    foreach (var assignment in assignments)
                    {
                        // On a key conflict the row's other columns and CreatedAt are replaced, so
                        // the age used by DeleteBalanceOlderThan counts from the latest upsert.
                        // Two list entries with the same item and queue type end as a single row
                        // holding the later one.
                        connection.Execute(@"
                            INSERT INTO balance_assignments 
                                (KitchenOrderId, ItemId, CookingPlaceId, QueueTypeId, QueueCode, QueueId, CreatedAt)
                            VALUES 
                                (@KitchenOrderId, @ItemId, @CookingPlaceId, @QueueTypeId, @QueueCode, @QueueId, @CreatedAt)
                            ON CONFLICT(KitchenOrderId, ItemId, QueueTypeId) DO UPDATE SET
                                CookingPlaceId = @CookingPlaceId,
                                QueueCode = @QueueCode,
                                QueueId = @QueueId,
                                CreatedAt = @CreatedAt
                        ", new
                        {
                            KitchenOrderId = orderIdStr,
                            ItemId = assignment.ItemId.ToString(),
                            CookingPlaceId = assignment.CookingPlaceId.ToString(),
                            QueueTypeId = assignment.QueueTypeId,
                            QueueCode = assignment.QueueCode,
                            QueueId = assignment.QueueId,
                            CreatedAt = createdAt
                        }, transaction);
                    }

                    // If an Execute throws, Commit is skipped and disposing the transaction rolls
                    // back every row written so far in this call.
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] UpsertAssignments failed for order {kitchenOrderId}: {ex}");
            }
        }

        /// <summary>
        /// Removes every assignment row of the order; an order with no rows affects nothing and
        /// raises no error.
        /// </summary>
        public void DeleteAssignments(Guid kitchenOrderId)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(
                        "DELETE FROM balance_assignments WHERE KitchenOrderId = @Id",
                        new { Id = kitchenOrderId.ToString() });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteAssignments failed for order {kitchenOrderId}: {ex}");
            }
        }

        /// <summary>
        /// Returns the number of deleted rows, or 0 after a logged failure, so 0 doesn't by itself
        /// mean nothing was old.
        /// </summary>
        public int DeleteBalanceOlderThan(DateTime cutoff)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // CreatedAt and the cutoff are compared as text; ISO round-trip strings order
                    // like their times when both have the same form, and stored values are UTC
                    // with a Z suffix, so the cutoff should be a UTC DateTime too.
                    return connection.Execute(
                        "DELETE FROM balance_assignments WHERE CreatedAt < @Cutoff",
                        new { Cutoff = cutoff.ToString("O") });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteBalanceOlderThan failed: {ex}");
                return 0;
            }
        }

        #endregion

        #region Bumped Orders

        /// <summary>
        /// Maps each row back to a BumpOrderRecord, reading the stored round-trip string with
        /// DateTime.Parse; any malformed id or time sends the whole load to the catch, which
        /// returns an empty list.
        /// </summary>
        public List<BumpOrderRecord> LoadAllBumpedOrders()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    return connection.Query<BumpedOrderRow>("SELECT * FROM bumped_orders")
                        .Select(r => new BumpOrderRecord
                        {
                            OrderId = Guid.Parse(r.OrderId),
                            ScreenCode = r.ScreenCode,
                            DateTime = DateTime.Parse(r.BumpedAt)
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllBumpedOrders failed: {ex}");
                return new List<BumpOrderRecord>();
            }
        }

        /// <summary>
        /// Inserts or updates the single (order, screen) bump; a repeated bump of the same pair
        /// only replaces BumpedAt, so each screen holds at most one row per order. The stored time
        /// is the record's own DateTime, not the time of the call.
        /// </summary>
        public void UpsertBumpedOrder(BumpOrderRecord record)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(@"
                        INSERT INTO bumped_orders (OrderId, ScreenCode, BumpedAt)
                        VALUES (@OrderId, @ScreenCode, @BumpedAt)
                        ON CONFLICT(OrderId, ScreenCode) DO UPDATE SET BumpedAt = @BumpedAt
                    ", new
                    {
                        OrderId = record.OrderId.ToString(),
                        record.ScreenCode,
                        BumpedAt = record.DateTime.ToString("O")
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] UpsertBumpedOrder failed: {ex}");
            }
        }

        /// <summary>
        /// Replaces the whole table with the given records inside one transaction: an empty list
        /// leaves the table empty, while any failure, such as two records with the same order and
        /// screen or a null list, rolls back to the previous contents.
        /// </summary>
        public void SaveAllBumpedOrders(IReadOnlyList<BumpOrderRecord> records)
        {
            try
            {
                using (var connection = CreateConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    // The delete shares the transaction with the inserts, so other connections
                    // never see the table emptied without its new rows.
                    connection.Execute("DELETE FROM bumped_orders", transaction: transaction);

                    foreach (var record in records)
                    {
                        // Plain INSERT without ON CONFLICT: a duplicate within the list hits the
                        // primary key and aborts the whole replacement.
                        connection.Execute(@"
                            INSERT INTO bumped_orders (OrderId, ScreenCode, BumpedAt)
                            VALUES (@OrderId, @ScreenCode, @BumpedAt)
                        ", new
                        {
                            OrderId = record.OrderId.ToString(),
                            record.ScreenCode,
                            BumpedAt = record.DateTime.ToString("O")
                        }, transaction);
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] SaveAllBumpedOrders failed: {ex}");
            }
        }

        /// <summary>
        /// Deletes the one (order, screen) row; a missing pair affects nothing.
        /// </summary>
        public void DeleteBumpedOrder(Guid orderId, string screenCode)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(
                        "DELETE FROM bumped_orders WHERE OrderId = @OrderId AND ScreenCode = @ScreenCode",
                        new { OrderId = orderId.ToString(), ScreenCode = screenCode });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteBumpedOrder failed: {ex}");
            }
        }

        /// <summary>
        /// Empties bumped_orders without touching bumped_items.
        /// </summary>
        public void DeleteAllBumpedOrders()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute("DELETE FROM bumped_orders");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteAllBumpedOrders failed: {ex}");
            }
        }

        #endregion

        #region Bumped Items

        /// <summary>
        /// Same mapping as LoadAllBumpedOrders with ItemId added; one unparsable row empties the
        /// result.
        /// </summary>
        public List<BumpItemRecord> LoadAllBumpedItems()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    return connection.Query<BumpedItemRow>("SELECT * FROM bumped_items")
                        .Select(r => new BumpItemRecord
                        {
                            OrderId = Guid.Parse(r.OrderId),
                            ItemId = Guid.Parse(r.ItemId),
                            ScreenCode = r.ScreenCode,
                            DateTime = DateTime.Parse(r.BumpedAt)
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllBumpedItems failed: {ex}");
                return new List<BumpItemRecord>();
            }
        }

        /// <summary>
        /// Keyed by order, item and screen, so bumping the same item again on one screen only moves
        /// BumpedAt, while the same item on another screen gets its own row.
        /// </summary>
        public void UpsertBumpedItem(BumpItemRecord record)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(@"
                        INSERT INTO bumped_items (OrderId, ItemId, ScreenCode, BumpedAt)
                        VALUES (@OrderId, @ItemId, @ScreenCode, @BumpedAt)
                        ON CONFLICT(OrderId, ItemId, ScreenCode) DO UPDATE SET BumpedAt = @BumpedAt
                    ", new
                    {
                        OrderId = record.OrderId.ToString(),
                        ItemId = record.ItemId.ToString(),
                        record.ScreenCode,
                        BumpedAt = record.DateTime.ToString("O")
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] UpsertBumpedItem failed: {ex}");
            }
        }

        /// <summary>
        /// Table replacement as in SaveAllBumpedOrders: the delete and the inserts share one
        /// transaction, and a duplicate (order, item, screen) or a null list rolls everything back
        /// and keeps the old rows.
        /// </summary>
        public void SaveAllBumpedItems(IReadOnlyList<BumpItemRecord> records)
        {
            try
            {
                using (var connection = CreateConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    connection.Execute("DELETE FROM bumped_items", transaction: transaction);

                    foreach (var record in records)
                    {
                        connection.Execute(@"
                            INSERT INTO bumped_items (OrderId, ItemId, ScreenCode, BumpedAt)
                            VALUES (@OrderId, @ItemId, @ScreenCode, @BumpedAt)
                        ", new
                        {
                            OrderId = record.OrderId.ToString(),
                            ItemId = record.ItemId.ToString(),
                            record.ScreenCode,
                            BumpedAt = record.DateTime.ToString("O")
                        }, transaction);
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] SaveAllBumpedItems failed: {ex}");
            }
        }

        /// <summary>
        /// Matches all three key columns, so it removes at most one row.
        /// </summary>
        public void DeleteBumpedItem(Guid orderId, Guid itemId, string screenCode)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(
                        "DELETE FROM bumped_items WHERE OrderId = @OrderId AND ItemId = @ItemId AND ScreenCode = @ScreenCode",
                        new { OrderId = orderId.ToString(), ItemId = itemId.ToString(), ScreenCode = screenCode });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteBumpedItem failed: {ex}");
            }
        }

        /// <summary>
        /// Clears bumped_items only; bumped_orders stays as it is.
        /// </summary>
        public void DeleteAllBumpedItems()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute("DELETE FROM bumped_items");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteAllBumpedItems failed: {ex}");
            }
        }

        #endregion

        #region Cleanup / shared

        /// <summary>
        /// Удаляет просроченные записи и из bumped_orders, и из bumped_items одной транзакцией.
        /// </summary>
        public int DeleteBumpsOlderThan(DateTime cutoff)
        {
            // Returns orders removed plus items removed; for example, 3 old order bumps and 5 old
            // item bumps give 8. On failure both deletes roll back and 0 is returned.
            try
            {
                using (var connection = CreateConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    // Both tables store BumpedAt from DateTime.ToString("O") and are compared as
                    // text against this string, so the cutoff should have the same kind as the
                    // stored times for text order to follow time order.
                    var cutoffStr = cutoff.ToString("O");
                    int ordersRemoved = connection.Execute(
                        "DELETE FROM bumped_orders WHERE BumpedAt < @Cutoff",
                        new { Cutoff = cutoffStr }, transaction);
                    int itemsRemoved = connection.Execute(
                        "DELETE FROM bumped_items WHERE BumpedAt < @Cutoff",
                        new { Cutoff = cutoffStr }, transaction);
                    transaction.Commit();
                    return ordersRemoved + itemsRemoved;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteBumpsOlderThan failed: {ex}");
                return 0;
            }
        }

        #endregion

        #region Virtual Statuses

        /// <summary>
        /// Returns each (order, screen) status as its stored integer; UpdatedAt is dropped, and a
        /// malformed OrderId makes the whole call return an empty list.
        /// </summary>
        public List<VirtualStatusRecord> LoadAllVirtualStatuses()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    return connection.Query<VirtualStatusRow>("SELECT * FROM virtual_order_statuses")
                        .Select(r => new VirtualStatusRecord
                        {
                            OrderId = Guid.Parse(r.OrderId),
                            ScreenCode = r.ScreenCode,
                            Status = r.Status
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllVirtualStatuses failed: {ex}");
                return new List<VirtualStatusRecord>();
            }
        }

        /// <summary>
        /// Keeps one status per order and screen: a new pair is inserted, and an existing one gets
        /// the new status and the current UTC time as UpdatedAt.
        /// </summary>
        public void UpsertVirtualStatus(Guid orderId, string screenCode, int status)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(@"
                        INSERT INTO virtual_order_statuses (OrderId, ScreenCode, Status, UpdatedAt)
                        VALUES (@OrderId, @ScreenCode, @Status, @UpdatedAt)
                        ON CONFLICT(OrderId, ScreenCode) DO UPDATE SET
                            Status = @Status,
                            UpdatedAt = @UpdatedAt
                    ", new
                    {
                        OrderId = orderId.ToString(),
                        ScreenCode = screenCode,
                        Status = status,
                        UpdatedAt = DateTime.UtcNow.ToString("O")
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] UpsertVirtualStatus failed for order {orderId}: {ex}");
            }
        }

        /// <summary>
        /// Removes the status of one order on one screen only; other screens keep theirs.
        /// </summary>
        public void DeleteVirtualStatus(Guid orderId, string screenCode)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(
                        "DELETE FROM virtual_order_statuses WHERE OrderId = @OrderId AND ScreenCode = @ScreenCode",
                        new { OrderId = orderId.ToString(), ScreenCode = screenCode });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteVirtualStatus failed: {ex}");
            }
        }

        /// <summary>
        /// Prunes statuses of orders absent from existingOrderIds, across all screens. For example,
        /// rows (A, s1), (A, s2), (B, s1) with the set {A} delete only (B, s1). An empty set
        /// deletes every row; a null set throws inside the filter and is logged, deleting nothing.
        /// </summary>
        public void DeleteVirtualStatusesNotIn(HashSet<Guid> existingOrderIds)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // ToList ends the read before the transaction below starts on the same
                    // connection; the filtering then runs in memory.
                    var rows = connection.Query<VirtualStatusRow>("SELECT * FROM virtual_order_statuses").ToList();
                    // Any row whose OrderId fails Guid.Parse throws here, and the catch then skips
                    // all deletions.
                    var toDelete = rows.Where(r => !existingOrderIds.Contains(Guid.Parse(r.OrderId))).ToList();

                    // With nothing to delete, no transaction is opened.
                    if (toDelete.Any())
                    {
                        using (var transaction = connection.BeginTransaction())
                        {
                            foreach (var row in toDelete)
                            {
                                // The stored OrderId string is passed back unchanged, so the
                                // delete matches the exact text read above; all deletes commit
                                // together or not at all.
                                connection.Execute(
                                    "DELETE FROM virtual_order_statuses WHERE OrderId = @OrderId AND ScreenCode = @ScreenCode",
                                    new { row.OrderId, row.ScreenCode }, transaction);
                            }
                            transaction.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteVirtualStatusesNotIn failed: {ex}");
            }
        }

        #endregion

        #region Screen Activity

        public List<ScreenActivityRecord> LoadAllScreenActivity()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // Turns the 0/1 columns into booleans; ToUniversalTime turns the parsed time
                    // back into UTC, since DateTime.Parse returns local time for a string ending
                    // in Z or carrying an offset.
                    return connection.Query<ScreenActivityRow>("SELECT * FROM screen_activity")
                        .Select(r => new ScreenActivityRecord
                        {
                            ScreenGuid = r.ScreenGuid,
                            ScreenCode = r.ScreenCode,
                            Active = r.Active != 0,
                            ActiveChangedAt = DateTime.Parse(r.ActiveChangedAt).ToUniversalTime(),
                            IsSynced = r.IsSynced != 0
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllScreenActivity failed: {ex}");
                return new List<ScreenActivityRecord>();
            }
        }

        /// <summary>
        /// One row per ScreenCode: a repeated code overwrites ScreenGuid, Active, ActiveChangedAt
        /// and IsSynced, so the latest write wins. A record written with IsSynced false is what
        /// GetUnsyncedScreenActivity returns later.
        /// </summary>
        public void UpsertScreenActivity(ScreenActivityRecord record)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(@"
                        INSERT INTO screen_activity (ScreenGuid, ScreenCode, Active, ActiveChangedAt, IsSynced)
                        VALUES (@ScreenGuid, @ScreenCode, @Active, @ActiveChangedAt, @IsSynced)
                        ON CONFLICT(ScreenCode) DO UPDATE SET
                            ScreenGuid = @ScreenGuid,
                            Active = @Active,
                            ActiveChangedAt = @ActiveChangedAt,
                            IsSynced = @IsSynced
                    ", new
                    {
                        record.ScreenGuid,
                        record.ScreenCode,
                        Active = record.Active ? 1 : 0,
                        ActiveChangedAt = record.ActiveChangedAt.ToString("O"),
                        IsSynced = record.IsSynced ? 1 : 0
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] UpsertScreenActivity failed for screen {record.ScreenGuid}: {ex}");
            }
        }

        /// <summary>
        /// Sets only the sync flag of one screen code; an unknown code updates no row. A later
        /// upsert with IsSynced false clears the flag again.
        /// </summary>
        public void MarkScreenActivitySynced(string screenCode)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(
                        "UPDATE screen_activity SET IsSynced = 1 WHERE ScreenCode = @ScreenCode",
                        new { ScreenCode = screenCode });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] MarkScreenActivitySynced failed: {ex}");
            }
        }

        /// <summary>
        /// Returns only rows with IsSynced 0, so IsSynced is set false directly instead of being
        /// read; time parsing follows LoadAllScreenActivity.
        /// </summary>
        public List<ScreenActivityRecord> GetUnsyncedScreenActivity()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    return connection.Query<ScreenActivityRow>(
                        "SELECT * FROM screen_activity WHERE IsSynced = 0")
                        .Select(r => new ScreenActivityRecord
                        {
                            ScreenGuid = r.ScreenGuid,
                            ScreenCode = r.ScreenCode,
                            Active = r.Active != 0,
                            ActiveChangedAt = DateTime.Parse(r.ActiveChangedAt).ToUniversalTime(),
                            IsSynced = false
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] GetUnsyncedScreenActivity failed: {ex}");
                return new List<ScreenActivityRecord>();
            }
        }

        /// <summary>
        /// Only rows already marked synced are removed, so an unsynced change older than the cutoff
        /// stays until MarkScreenActivitySynced is called for it. ActiveChangedAt and the cutoff
        /// compare as ISO text, so pass the cutoff in the same kind as the stored times. Returns
        /// the count, or 0 on failure.
        /// </summary>
        public int DeleteSyncedScreenActivityOlderThan(DateTime cutoff)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    return connection.Execute(
                        "DELETE FROM screen_activity WHERE IsSynced = 1 AND ActiveChangedAt < @Cutoff",
                        new { Cutoff = cutoff.ToString("O") });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteSyncedScreenActivityOlderThan failed: {ex}");
                return 0;
            }
        }

        #endregion

        #region Queue Activity

        /// <summary>
        /// Queue counterpart of LoadAllScreenActivity; QueueGuid stays a string and is not parsed
        /// into a Guid.
        /// </summary>
        public List<QueueActivityRecord> LoadAllQueueActivity()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    return connection.Query<QueueActivityRow>("SELECT * FROM queue_activity")
                        .Select(r => new QueueActivityRecord
                        {
                            QueueGuid = r.QueueGuid,
                            Active = r.Active != 0,
                            ActiveChangedAt = DateTime.Parse(r.ActiveChangedAt).ToUniversalTime(),
                            IsSynced = r.IsSynced != 0
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllQueueActivity failed: {ex}");
                return new List<QueueActivityRecord>();
            }
        }

        /// <summary>
        /// Keyed by QueueGuid; a repeat overwrites Active, ActiveChangedAt and IsSynced, so the
        /// latest write wins.
        /// </summary>
        public void UpsertQueueActivity(QueueActivityRecord record)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(@"
                        INSERT INTO queue_activity (QueueGuid, Active, ActiveChangedAt, IsSynced)
                        VALUES (@QueueGuid, @Active, @ActiveChangedAt, @IsSynced)
                        ON CONFLICT(QueueGuid) DO UPDATE SET
                            Active = @Active,
                            ActiveChangedAt = @ActiveChangedAt,
                            IsSynced = @IsSynced
                    ", new
                    {
                        record.QueueGuid,
                        Active = record.Active ? 1 : 0,
                        ActiveChangedAt = record.ActiveChangedAt.ToString("O"),
                        IsSynced = record.IsSynced ? 1 : 0
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] UpsertQueueActivity failed for queue {record.QueueGuid}: {ex}");
            }
        }

        /// <summary>
        /// Flags one queue as synced; matching is by exact text, so the string must be written as
        /// it was at upsert, and an unknown value matches nothing.
        /// </summary>
        public void MarkQueueActivitySynced(string queueGuid)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(
                        "UPDATE queue_activity SET IsSynced = 1 WHERE QueueGuid = @QueueGuid",
                        new { QueueGuid = queueGuid });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] MarkQueueActivitySynced failed: {ex}");
            }
        }

        /// <summary>
        /// Filtered to IsSynced 0, so every returned record has IsSynced false.
        /// </summary>
        public List<QueueActivityRecord> GetUnsyncedQueueActivity()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    return connection.Query<QueueActivityRow>(
                        "SELECT * FROM queue_activity WHERE IsSynced = 0")
                        .Select(r => new QueueActivityRecord
                        {
                            QueueGuid = r.QueueGuid,
                            Active = r.Active != 0,
                            ActiveChangedAt = DateTime.Parse(r.ActiveChangedAt).ToUniversalTime(),
                            IsSynced = false
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] GetUnsyncedQueueActivity failed: {ex}");
                return new List<QueueActivityRecord>();
            }
        }

        /// <summary>
        /// Keeps unsynced rows regardless of age; returns the deleted count, or 0 on failure.
        /// </summary>
        public int DeleteSyncedQueueActivityOlderThan(DateTime cutoff)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    return connection.Execute(
                        "DELETE FROM queue_activity WHERE IsSynced = 1 AND ActiveChangedAt < @Cutoff",
                        new { Cutoff = cutoff.ToString("O") });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteSyncedQueueActivityOlderThan failed: {ex}");
                return 0;
            }
        }

        #endregion

        #region JSON Migration

        /// <summary>
        /// Runs both file migrations one after the other; each has its own try, so a failing orders
        /// file doesn't stop the items file.
        /// </summary>
        public void MigrateFromJson()
        {
            try
            {
                var storagePath = PluginContext.Integration.GetDataStorageDirectoryPath();

                MigrateOrdersJson(storagePath);
                MigrateOrderItemsJson(storagePath);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] MigrateFromJson failed: {ex}");
            }
        }

        /// <summary>
        /// Loads orders.json, if present, into bumped_orders and renames the file with a .migrated
        /// suffix, so a later call finds nothing and returns at once.
        /// </summary>
        private void MigrateOrdersJson(string storagePath)
        {
            var path = Path.Combine(storagePath, "orders.json");
            if (!File.Exists(path))
                return;

            try
            {
                var json = File.ReadAllText(path);
                var records = JsonConvert.DeserializeObject<List<BumpOrderRecord>>(json);
                // A null or empty list skips the save, but the file is still renamed below.
                if (records != null && records.Count > 0)
                {
                    // SaveAllBumpedOrders replaces the whole table, so rows already in
                    // bumped_orders give way to the file's records.
                    SaveAllBumpedOrders(records);
                    PluginContext.Log.Info($"[KdsSqliteStorage] Migrated {records.Count} bump order records from orders.json");
                }

                // File.Move fails when the destination exists, so a .migrated file left by an
                // earlier run is deleted first.
                var migratedPath = path + ".migrated";
                if (File.Exists(migratedPath))
                    File.Delete(migratedPath);
                File.Move(path, migratedPath);
            }
            catch (Exception ex)
            {
                // On a read or JSON error the file keeps its name and is tried again on the next
                // call.
                PluginContext.Log.Error($"[KdsSqliteStorage] Failed to migrate orders.json: {ex}");
            }
        }

        /// <summary>
        /// Same steps as MigrateOrdersJson, for ordersItems.json and bumped_items.
        /// </summary>
        private void MigrateOrderItemsJson(string storagePath)
        {
            var path = Path.Combine(storagePath, "ordersItems.json");
            if (!File.Exists(path))
                return;

            try
            {
                var json = File.ReadAllText(path);
                var records = JsonConvert.DeserializeObject<List<BumpItemRecord>>(json);
                if (records != null && records.Count > 0)
                {
                    // Also a full-table replacement: existing bumped_items rows give way to the
                    // file's records.
                    SaveAllBumpedItems(records);
                    PluginContext.Log.Info($"[KdsSqliteStorage] Migrated {records.Count} bump item records from ordersItems.json");
                }

                var migratedPath = path + ".migrated";
                if (File.Exists(migratedPath))
                    File.Delete(migratedPath);
                File.Move(path, migratedPath);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] Failed to migrate ordersItems.json: {ex}");
            }
        }

        #endregion
    }
}
