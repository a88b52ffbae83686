using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Models.Balancing;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    /// <summary>
    /// Keeps no in-memory cache: every call reads or writes kds.db directly, so separate instances
    /// or processes see each other's writes only through the file, with WAL mode and the busy
    /// timeout handling concurrent access.
    /// </summary>
    public class KdsSqliteStorage : IMultiWorkshopStore
    {
        private const int SchemaVersion = 4;
        private readonly string _connectionString;
        private readonly string _dbPath;

        public KdsSqliteStorage()
        {
            // The path is resolved once here, and every connection string comes from it. The
            // integration context must already be available when the storage is constructed.
            _dbPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "kds.db");
            _connectionString = "Data Source=" + _dbPath;
            // Each step of InitializeDatabase catches its own exceptions, so construction still
            // succeeds on a broken file. The failure is only logged, and later calls then fail one
            // by one in their own catch blocks.
            InitializeDatabase();
        }

        /// <summary>
        /// Worked cases with SchemaVersion 4: version 4 and creation succeeds, done; version 4 and
        /// creation fails, the file is deleted and rebuilt; version 3 or 2, additive migration,
        /// then create and stamp 4; version 0, 1 or 5, all tables dropped, then create and stamp 4;
        /// version -1 (read failed), nothing is touched.
        /// </summary>
        private void InitializeDatabase()
        {
            var currentVersion = GetUserVersion();
            if (currentVersion < 0)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] Cannot read user_version of {_dbPath}; leaving the database as it is.");
                return;
            }

            // A fresh file reports user_version 0, and no migration case handles 0,
            // so it takes the drop-and-create path below. That path is harmless when the file has
            // no tables. When the version already matches, TryCreateSchema runs on every start and
            // only adds pieces that are missing.
            if (currentVersion == SchemaVersion && TryCreateSchema())
                return;

            if (currentVersion != SchemaVersion)
            {
                // Schema of another version: try an additive migration that preserves user data;
                // when there is no migration path the tables are recreated.
                if (TryMigrateSchema(currentVersion))
                {
                    // If creation fails after a successful migration, the method returns without
                    // stamping, so the old version stays in the file. The next start then repeats
                    // the same migration, which the HasColumn guard and the IF NOT EXISTS clauses
                    // make repeatable, instead of falling through to the destructive path.
                    if (TryCreateSchema())
                        SetUserVersion(SchemaVersion);
                    return;
                }
                // Example: a file at version 1 gets here. All of its user tables are dropped, and
                // then the shared tail below creates the current schema and stamps the version, so
                // every row is lost.
                PluginContext.Log.Info($"[KdsSqliteStorage] Schema version mismatch: db={currentVersion}, expected={SchemaVersion}. Recreating tables.");
                DropAllTables();
            }
            else
            {
                // Version is current but the schema could not be created: the file is treated as corrupt.
                PluginContext.Log.Warn($"[KdsSqliteStorage] Schema init failed, recreating {_dbPath}");
                try
                {
                    // Pooled connections may still hold the file open, and deleting it while a
                    // handle is open can fail or leave a stale handle. Clearing the pools first
                    // releases those handles before File.Delete runs.
                    SqliteConnection.ClearAllPools();
                    if (File.Exists(_dbPath))
                        File.Delete(_dbPath);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"[KdsSqliteStorage] Cannot delete corrupt db: {ex}");
                    return; // silently fail — plugin must not crash
                }
            }

            // Shared tail for both the drop path and the delete path. On a deleted file, opening
            // the connection creates an empty database, so this builds every table from scratch.
            if (!TryCreateSchema())
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] Schema init failed even on fresh db. SQLite will be unavailable.");
                return;
            }
            // The version is written only after the schema exists. A failed build therefore leaves
            // the old number, and the next start picks the same path again.
            SetUserVersion(SchemaVersion);
        }

        /// <summary>
        /// Opening a connection creates the file when it is missing, which is the default
        /// ReadWriteCreate mode of Microsoft.Data.Sqlite. A first install therefore reads 0 instead
        /// of failing, and only a real I/O or format error produces -1.
        /// </summary>
        private int GetUserVersion()
        {
            try
            {
                using (var connection = CreateConnection())
                    return connection.ExecuteScalar<int>("PRAGMA user_version");
            }
            catch
            {
                // A read failure is reported as -1, so the caller leaves the file untouched and
                // the next start tries again.
                return -1;
            }
        }

        /// <summary>
        /// Applies a non-destructive (additive) schema migration from <paramref name="fromVersion"/> to the current one.
        /// Returns false when there is no path — the caller will then recreate the tables.
        /// Each migration here ADDS the missing tables/columns, so user data is preserved
        /// (the risk of restarting in the middle of a cook run).
        /// v2 -> v3 adds balance_assignments.DishCount; v3 -> v4 adds kitchen_indicator_rows.
        /// TryCreateSchema runs right after a successful migration — CREATE TABLE/CREATE INDEX IF NOT EXISTS
        /// are idempotent and add only the missing pieces (e.g. kitchen_indicator_rows), without touching what is already there.
        /// </summary>
        private bool TryMigrateSchema(int fromVersion)
        {
            try
            {
                // Only 2 and 3 have additive paths. Version 0 (a new file), 1, and
                // any value above SchemaVersion fall to default, and the caller then drops all
                // tables.
                switch (fromVersion)
                {
                    // Because TryCreateSchema runs right after this case returns true, a version 2
                    // file also gains kitchen_indicator_rows in the same start and is stamped 4
                    // directly, without passing through a separate version 3 step.
                    case 2:
                        // v2 -> v3: balance_assignments.DishCount (multi-instance dish balance counter).
                        using (var connection = CreateConnection())
                        {
                            // SQLite has no ADD COLUMN IF NOT EXISTS — check PRAGMA first so a repeated
                            // migration (after a crash before SetUserVersion) doesn't fail on a duplicate column.
                            if (!HasColumn(connection, "balance_assignments", "DishCount"))
                                connection.Execute(
                                    "ALTER TABLE balance_assignments ADD COLUMN DishCount INTEGER NOT NULL DEFAULT 1");
                        }

                        PluginContext.Log.Info($"[KdsSqliteStorage] Schema migrated v2 -> v3: balance_assignments.DishCount added (data kept).");
                        return true;
                    case 3:
                        // v3 -> v4: добавляется таблица журнала показателей кухни —
                        // существующие данные не трогаются, а сама схема догоняется шагом TryCreateSchema,
                        // который после успешной миграции идёт следом.
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                // A failed additive step becomes destructive: the caller sees false and drops
                // every table. The message is logged as a warning because a rebuild follows.
                PluginContext.Log.Warn($"[KdsSqliteStorage] Additive migration v{fromVersion} -> v{SchemaVersion} failed: {ex.Message}. Tables will be recreated.");
                return false;
            }
        }

        /// <summary>
        /// Returns true if any column name matches regardless of case, as SQLite itself treats
        /// names. A missing table yields no rows and so false; the ALTER TABLE that follows then
        /// throws, and the migration falls back to a rebuild.
        /// </summary>
        private static bool HasColumn(SqliteConnection connection, string table, string column)
        {
            // PRAGMA table_info in its table-valued form; the table name is an internal constant.
            return connection
                .Query<string>($"SELECT name FROM pragma_table_info('{table}')")
                .ToList()
                .Any(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase));
        }

        private void SetUserVersion(int version)
        {
            try
            {
                using (var connection = CreateConnection())
                    connection.Execute($"PRAGMA user_version = {version}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] Failed to set user_version: {ex}");
            }
        }

        /// <summary>
        /// Drops every user table found in sqlite_master, and each table's indexes go with it.
        /// Names starting with sqlite_ are SQLite's reserved internal tables and are left out. A
        /// failure partway through is logged, and the caller still goes on to TryCreateSchema.
        /// </summary>
        private void DropAllTables()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    var tables = connection.Query<string>(
                        "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'").ToList();
                    // Brackets quote each name, so a table name containing spaces or a keyword
                    // still forms a valid DROP statement.
                    foreach (var t in tables)
                        connection.Execute($"DROP TABLE IF EXISTS [{t}]");
                    PluginContext.Log.Info($"[KdsSqliteStorage] Dropped {tables.Count} tables: {string.Join(", ", tables)}");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DropAllTables failed: {ex}");
            }
        }

        /// <summary>
        /// Runs on every start, not only on new files. Every statement in the batch uses IF NOT
        /// EXISTS, so existing tables and rows are left unchanged. Any exception, in the batch or
        /// in the indicator-table check, turns into false, and the caller reacts to that.
        /// </summary>
        private bool TryCreateSchema()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // The primary keys declared here are the conflict targets of the upserts
                    // below. CHECK (Id = 1) limits multi_workshop_state to one row.
                    // balance_assignments rows are unique per order, item and queue type.
                    // screen_activity is keyed by ScreenCode, with ScreenGuid as an ordinary
                    // column, and queue_activity by QueueGuid. SQLite rejects an ON CONFLICT
                    // target that matches no unique constraint, so changing a key here also means
                    // changing the matching upsert.
                    connection.Execute(@"
                        CREATE TABLE IF NOT EXISTS multi_workshop_state (
                            Id INTEGER NOT NULL PRIMARY KEY CHECK (Id = 1),
                            Data TEXT NOT NULL
                        );

                        CREATE TABLE IF NOT EXISTS balance_assignments (
                            KitchenOrderId TEXT NOT NULL,
                            ItemId         TEXT NOT NULL,
                            CookingPlaceId TEXT NOT NULL,
                            QueueTypeId    TEXT NOT NULL,
                            QueueCode      TEXT NOT NULL,
                            QueueId        TEXT NOT NULL,
                            DishCount      INTEGER NOT NULL DEFAULT 1,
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

                        CREATE TABLE IF NOT EXISTS screen_orders (
                            OrderId    TEXT NOT NULL,
                            ScreenCode TEXT NOT NULL,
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

                        -- Журнал показателей кухни (DS-1363 §8.2): одна запись на строку приготовления,
                        -- «Вовремя» и «Ср. время» должны восстанавливаться после перезапуска плагина.
                        -- Таблица добавлена без смены SchemaVersion: CREATE TABLE IF NOT EXISTS создаёт её
                        -- и на существующей БД, т.е. обновление плагина не теряет ни журнал, ни другие данные.
                        CREATE TABLE IF NOT EXISTS kitchen_indicator_rows (
                            JournalKey       TEXT NOT NULL PRIMARY KEY,
                            KitchenId        TEXT NOT NULL,
                            StartedAt        TEXT NULL,
                            CompletedAt      TEXT NULL,
                            DeadlineAt       TEXT NULL,
                            DeadlineResolved INTEGER NOT NULL DEFAULT 0,
                            LastSeenUtc      TEXT NOT NULL
                        );

                        CREATE INDEX IF NOT EXISTS idx_indicator_rows_last_seen
                            ON kitchen_indicator_rows(LastSeenUtc);
                    ");

                    // An older indicator table without the KitchenId column no longer matches
                    // the row shape, so it is dropped and created anew.
                    RecreateKitchenIndicatorRowsIfOutdated(connection);
                }
                // True is reached only after both the batch and the shape check for the indicator
                // table have completed without throwing.
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] Schema creation failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Checks for the KitchenId column and nothing else. Any table that has KitchenId passes,
        /// whatever its other columns are, and only a table without it is rebuilt, which loses
        /// every row in the journal.
        /// </summary>
        private static void RecreateKitchenIndicatorRowsIfOutdated(SqliteConnection connection)
        {
            var columns = connection
                .Query<string>("SELECT name FROM pragma_table_info('kitchen_indicator_rows')")
                .ToList();
            // An empty column list means the table does not exist, so there is nothing to compare
            // and nothing is dropped.
            if (columns.Count == 0 || columns.Any(name => string.Equals(name, "KitchenId", StringComparison.OrdinalIgnoreCase)))
                return;

            PluginContext.Log.Info("[KdsSqliteStorage] Indicator journal table has the outdated shape - recreating it (the journal is re-filled from the current orders).");
            // Dropping the table removes its index as well, so the index is created again right
            // after the table in the same batch.
            connection.Execute(@"
                DROP TABLE IF EXISTS kitchen_indicator_rows;

                CREATE TABLE kitchen_indicator_rows (
                    JournalKey       TEXT NOT NULL PRIMARY KEY,
                    KitchenId        TEXT NOT NULL,
                    StartedAt        TEXT NULL,
                    CompletedAt      TEXT NULL,
                    DeadlineAt       TEXT NULL,
                    DeadlineResolved INTEGER NOT NULL DEFAULT 0,
                    LastSeenUtc      TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS idx_indicator_rows_last_seen
                    ON kitchen_indicator_rows(LastSeenUtc);
            ");
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it. WAL mode is stored in
        /// the database file, so setting it again costs little. busy_timeout applies to one
        /// connection only and must be set on each one; it makes a locked database wait up to 3000
        /// ms before the call fails with SQLITE_BUSY.
        /// </summary>
        private SqliteConnection CreateConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            connection.Execute("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=3000;");
            return connection;
        }

        /// <summary>
        /// Returns null when the single row has never been saved. There is no catch, so a missing
        /// table or an I/O error reaches the caller as an exception.
        /// </summary>
        public string LoadMultiWorkshopState()
        {
            using (var connection = CreateConnection())
                return connection.QuerySingleOrDefault<string>("SELECT Data FROM multi_workshop_state WHERE Id = 1");
        }

        /// <summary>
        /// Upsert on the fixed Id 1: the first call inserts and later calls replace Data, with
        /// excluded.Data referring to the value the INSERT proposed. Exceptions reach the caller,
        /// and disposing the uncommitted transaction rolls it back.
        /// </summary>
        public void SaveMultiWorkshopState(string data)
        {
            using (var connection = CreateConnection())
            using (var transaction = connection.BeginTransaction())
            {
                connection.Execute(
                    "INSERT INTO multi_workshop_state (Id, Data) VALUES (1, @data) " +
                    "ON CONFLICT(Id) DO UPDATE SET Data = excluded.Data",
                    new { data }, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Groups stored rows by order. Example: rows (A,i1), (A,i2), (B,i3) give {A: [i1, i2], B:
        /// [i3]}. A DishCount of zero or below becomes 1. IsFinished is not stored and always comes
        /// back false. One GUID that fails to parse throws inside the projection, and the whole
        /// result becomes an empty dictionary.
        /// </summary>
        public Dictionary<Guid, List<BalanceAssignment>> LoadAllAssignmentsGrouped()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // SELECT * relies on Dapper matching column names to BalanceAssignmentRow
                    // properties. DishCount is read as long because SQLite integers are 64-bit.
                    var rows = connection.Query<BalanceAssignmentRow>("SELECT * FROM balance_assignments").ToList();
                    return rows
                        .GroupBy(r => Guid.Parse(r.KitchenOrderId))
                        .ToDictionary(
                            g => g.Key,
                            g => g.Select(r => new BalanceAssignment
                            {
                                ItemId = Guid.Parse(r.ItemId),
                                CookingPlaceId = Guid.Parse(r.CookingPlaceId),
                                QueueTypeId = r.QueueTypeId,
                                QueueCode = r.QueueCode,
                                QueueId = r.QueueId,
                                DishCount = r.DishCount > 0 ? (int)r.DishCount : 1,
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
        /// A null or empty list returns at once without opening a connection. All assignments of
        /// one call share a single timestamp and are written in one transaction, so either all of
        /// them are stored or none.
        /// </summary>
        public void UpsertAssignments(Guid kitchenOrderId, List<BalanceAssignment> assignments)
        {
            if (assignments == null || assignments.Count == 0) return;

            try
            {
                using (var connection = CreateConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    var kitchenOrderIdStr = kitchenOrderId.ToString();
                    // DateTime.UtcNow gives a Utc value, so "O" writes fixed-width text ending in
                    // Z. Such strings sort in time order, which the text comparison in
                    // DeleteBalanceOlderThan depends on.
                    var now = DateTime.UtcNow.ToString("O");  // ISO 8601
                    // On conflict, CreatedAt is also rewritten, so re-sending an assignment
                    // restarts its age for DeleteBalanceOlderThan. DishCount is clamped to at
                    // least 1, as the loader also does.
                    foreach (var assignment in assignments)
                    {
                        // ON CONFLICT also rewrites QueueId, so a re-dispatched dish is tracked on its new queue.
                        connection.Execute(@"
                            INSERT INTO balance_assignments 
                                (KitchenOrderId, ItemId, CookingPlaceId, QueueTypeId, QueueCode, QueueId, DishCount, CreatedAt)
                            VALUES 
                                (@KitchenOrderId, @ItemId, @CookingPlaceId, @QueueTypeId, @QueueCode, @QueueId, @DishCount, @CreatedAt)
                            ON CONFLICT(KitchenOrderId, ItemId, QueueTypeId) DO UPDATE SET
                                CookingPlaceId = @CookingPlaceId,
                                QueueCode = @QueueCode,
                                QueueId = @QueueId,
                                DishCount = @DishCount,
                                CreatedAt = @CreatedAt
                        ", new
                        {
                            KitchenOrderId = kitchenOrderIdStr,
                            ItemId = assignment.ItemId.ToString(),
                            CookingPlaceId = assignment.CookingPlaceId.ToString(),
                            assignment.QueueTypeId,
                            assignment.QueueCode,
                            assignment.QueueId,
                            DishCount = assignment.DishCount > 0 ? assignment.DishCount : 1,
                            CreatedAt = now
                        }, transaction);
                    }
                    // If any statement throws first, commit is never reached. Disposing the
                    // transaction rolls back the rows already inserted, and the error is only
                    // logged, so the caller cannot tell that nothing was saved.
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] UpsertAssignments failed for order {kitchenOrderId}: {ex}");
            }
        }

        /// <summary>
        /// Removes every row of the order whatever its item or queue type. An order with no rows
        /// simply deletes nothing.
        /// </summary>
        public void DeleteAssignments(Guid kitchenOrderId)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute("DELETE FROM balance_assignments WHERE KitchenOrderId = @Id",
                        new { Id = kitchenOrderId.ToString() });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteAssignments failed for order {kitchenOrderId}: {ex}");
            }
        }

        /// <summary>
        /// The comparison is on text. Stored CreatedAt values are UTC "O" strings, so a cutoff that
        /// is also a Utc DateTime produces the same Z form and compares in correct time order.
        /// Returns the number of rows deleted, or 0 when an error is logged.
        /// </summary>
        public int DeleteBalanceOlderThan(DateTime cutoff)
        {
            try
            {
                using (var connection = CreateConnection())
                {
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

        /// <summary>
        /// Builds a map from screen code to the set of order GUIDs on that screen. A screen with no
        /// rows is absent from the map rather than mapped to an empty set. Any unparsable GUID
        /// makes the whole result empty.
        /// </summary>
        public Dictionary<string, HashSet<Guid>> LoadScreenOrders()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    var rows = connection.Query<ScreenOrderRow>("SELECT OrderId, ScreenCode FROM screen_orders");
                    return rows
                        .GroupBy(row => row.ScreenCode)
                        .ToDictionary(
                            group => group.Key,
                            group => new HashSet<Guid>(group.Select(row => Guid.Parse(row.OrderId))));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadScreenOrders failed: {ex}");
                return new Dictionary<string, HashSet<Guid>>();
            }
        }

        /// <summary>
        /// Replaces one screen's order list and leaves other screens alone. An empty orderIds
        /// clears that screen. A duplicate ID breaks the primary key, and the rollback then keeps
        /// the previous list.
        /// </summary>
        public void SaveScreenOrders(string screenCode, IEnumerable<Guid> orderIds)
        {
            try
            {
                using (var connection = CreateConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    connection.Execute("DELETE FROM screen_orders WHERE ScreenCode = @screenCode", new { screenCode }, transaction);
                    // Given a sequence of parameter objects, Dapper runs the INSERT once per
                    // element within the same transaction. orderIds is enumerated only at this
                    // point.
                    connection.Execute(
                        "INSERT INTO screen_orders (OrderId, ScreenCode) VALUES (@OrderId, @ScreenCode)",
                        orderIds.Select(id => new { OrderId = id.ToString(), ScreenCode = screenCode }),
                        transaction);
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] SaveScreenOrders failed: {ex}");
            }
        }

        /// <summary>
        /// DateTime.Parse on the stored Z-suffixed text converts to local time with Kind Local, so
        /// records come back in local time, not UTC as the screen and queue loaders return. One row
        /// that fails to parse empties the whole list.
        /// </summary>
        public List<BumpOrderRecord> LoadAllBumpedOrders()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    var rows = connection.Query<BumpedOrderRow>("SELECT * FROM bumped_orders").ToList();
                    return rows.Select(r => new BumpOrderRecord
                    {
                        OrderId = Guid.Parse(r.OrderId),
                        ScreenCode = r.ScreenCode,
                        DateTime = DateTime.Parse(r.BumpedAt)
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllBumpedOrders failed: {ex}");
                return new List<BumpOrderRecord>();
            }
        }

        /// <summary>
        /// ToUniversalTime treats Local and Unspecified values as local time, so the stored text is
        /// always UTC. Bumping the same order on the same screen again only moves BumpedAt.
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
                        BumpedAt = record.DateTime.ToUniversalTime().ToString("O")
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] UpsertBumpedOrder failed: {ex}");
            }
        }

        /// <summary>
        /// Deletes all rows, then inserts the given records in one transaction, so the table ends
        /// up holding exactly records. The INSERT has no conflict clause: a repeated (OrderId,
        /// ScreenCode) pair throws, rolls back the delete as well, and leaves the previous
        /// contents.
        /// </summary>
        public void SaveAllBumpedOrders(IReadOnlyList<BumpOrderRecord> records)
        {
            try
            {
                using (var connection = CreateConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    connection.Execute("DELETE FROM bumped_orders", transaction: transaction);
                    foreach (var record in records)
                    {
                        connection.Execute(@"
                            INSERT INTO bumped_orders (OrderId, ScreenCode, BumpedAt)
                            VALUES (@OrderId, @ScreenCode, @BumpedAt)
                        ", new
                        {
                            OrderId = record.OrderId.ToString(),
                            record.ScreenCode,
                            BumpedAt = record.DateTime.ToUniversalTime().ToString("O")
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
        /// Removes only the row for this order on this screen. The same order's bumps on other
        /// screens stay.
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
        /// Empties bumped_orders and leaves bumped_items alone; DeleteAllBumpedItems clears the
        /// other table.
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

        /// <summary>
        /// Mirrors LoadAllBumpedOrders: times come back in local time, and one bad GUID or time
        /// empties the whole result.
        /// </summary>
        public List<BumpItemRecord> LoadAllBumpedItems()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    var rows = connection.Query<BumpedItemRow>("SELECT * FROM bumped_items").ToList();
                    return rows.Select(r => new BumpItemRecord
                    {
                        OrderId = Guid.Parse(r.OrderId),
                        ItemId = Guid.Parse(r.ItemId),
                        ScreenCode = r.ScreenCode,
                        DateTime = DateTime.Parse(r.BumpedAt)
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllBumpedItems failed: {ex}");
                return new List<BumpItemRecord>();
            }
        }

        /// <summary>
        /// Keyed by order, item and screen. A repeated bump only updates the time, which is stored
        /// in UTC.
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
                        BumpedAt = record.DateTime.ToUniversalTime().ToString("O")
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] UpsertBumpedItem failed: {ex}");
            }
        }

        /// <summary>
        /// Full replacement of bumped_items in one transaction. A duplicate key in records rolls
        /// everything back, including the initial delete.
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
                            BumpedAt = record.DateTime.ToUniversalTime().ToString("O")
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
        /// All three keys must match, so only the one item on the one screen is removed.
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
        /// Clears item bumps only; order bumps are kept.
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

        /// <summary>
        /// Both tables are pruned with one cutoff string in one transaction, so either both deletes
        /// apply or neither does. Example: 3 old order rows and 5 old item rows return 8. The
        /// stored text is UTC, so a Utc cutoff compares correctly.
        /// </summary>
        public int DeleteBumpsOlderThan(DateTime cutoff)
        {
            try
            {
                using (var connection = CreateConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    var cutoffStr = cutoff.ToString("O");
                    int deletedOrders = connection.Execute(
                        "DELETE FROM bumped_orders WHERE BumpedAt < @Cutoff",
                        new { Cutoff = cutoffStr }, transaction);
                    int deletedItems = connection.Execute(
                        "DELETE FROM bumped_items WHERE BumpedAt < @Cutoff",
                        new { Cutoff = cutoffStr }, transaction);

                    transaction.Commit();
                    return deletedOrders + deletedItems;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteBumpsOlderThan failed: {ex}");
                return 0;
            }
        }

        /// <summary>
        /// UpdatedAt is read into the row but not copied to the record. Status is returned as the
        /// raw stored integer.
        /// </summary>
        public List<VirtualStatusRecord> LoadAllVirtualStatuses()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    var rows = connection.Query<VirtualStatusRow>("SELECT * FROM virtual_order_statuses").ToList();
                    return rows.Select(r => new VirtualStatusRecord
                    {
                        OrderId = Guid.Parse(r.OrderId),
                        ScreenCode = r.ScreenCode,
                        Status = r.Status
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllVirtualStatuses failed: {ex}");
                return new List<VirtualStatusRecord>();
            }
        }

        /// <summary>
        /// One status per order and screen. A repeated call overwrites Status and always stamps
        /// UpdatedAt with the current UTC time, whatever the caller passes.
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
        /// Removes only the status of this order on this screen.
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
        /// Reads every row, then deletes each row whose order is not in existingOrderIds, for every
        /// screen. Example: set {A} with rows (A,s1), (B,s1), (B,s2) deletes the two B rows. An
        /// empty set deletes all rows.
        /// </summary>
        public void DeleteVirtualStatusesNotIn(HashSet<Guid> existingOrderIds)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // Load all, filter in memory
                    var allRows = connection.Query<VirtualStatusRow>("SELECT * FROM virtual_order_statuses").ToList();
                    // Each stored OrderId is parsed before the lookup, so one bad GUID throws, and
                    // the catch then skips every delete.
                    var stale = allRows.Where(r => !existingOrderIds.Contains(Guid.Parse(r.OrderId))).ToList();

                    if (stale.Any())
                    {
                        // A transaction is opened only when something is stale, so a call with
                        // nothing to remove writes nothing.
                        using (var transaction = connection.BeginTransaction())
                        {
                            foreach (var row in stale)
                            {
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

        /// <summary>
        /// 0/1 integers become booleans. Each time is parsed and then made UTC, whatever offset or
        /// suffix the stored text carried.
        /// </summary>
        public List<ScreenActivityRecord> LoadAllScreenActivity()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    var rows = connection.Query<ScreenActivityRow>("SELECT * FROM screen_activity").ToList();
                    return rows.Select(r => new ScreenActivityRecord
                    {
                        ScreenGuid = r.ScreenGuid,
                        ScreenCode = r.ScreenCode,
                        Active = r.Active != 0,
                        // Converted to UTC so comparisons with DateTime.UtcNow are correct.
                        ActiveChangedAt = DateTime.Parse(r.ActiveChangedAt).ToUniversalTime(),
                        IsSynced = r.IsSynced != 0
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllScreenActivity failed: {ex}");
                return new List<ScreenActivityRecord>();
            }
        }

        /// <summary>
        /// The time is written in whatever Kind the caller's value has: Z for Utc, an offset for
        /// Local, no suffix for Unspecified. The loaders make it UTC on read. The conflict target
        /// is ScreenCode, so a code bound to a new GUID overwrites the old ScreenGuid.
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
        /// Changes only the flag. A later UpsertScreenActivity passing IsSynced false marks the row
        /// unsynced again. An unknown code updates nothing.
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
        /// The filter already limits rows to IsSynced = 0, so the flag is set to false directly
        /// instead of being read.
        /// </summary>
        public List<ScreenActivityRecord> GetUnsyncedScreenActivity()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    var rows = connection.Query<ScreenActivityRow>(
                        "SELECT * FROM screen_activity WHERE IsSynced = 0").ToList();
                    return rows.Select(r => new ScreenActivityRecord
                    {
                        ScreenGuid = r.ScreenGuid,
                        ScreenCode = r.ScreenCode,
                        Active = r.Active != 0,
                        // Converted to UTC so comparisons with DateTime.UtcNow are correct.
                        ActiveChangedAt = DateTime.Parse(r.ActiveChangedAt).ToUniversalTime(),
                        IsSynced = false
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] GetUnsyncedScreenActivity failed: {ex}");
                return new List<ScreenActivityRecord>();
            }
        }

        /// <summary>
        /// Only synced rows are pruned, and an unsynced row is kept whatever its age. The text
        /// comparison is consistent only when the stored times and the cutoff use the same "O"
        /// form.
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

        /// <summary>
        /// Removes the row for one screen code, synced or not.
        /// </summary>
        public void DeleteScreenActivity(string screenCode)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Execute(
                        "DELETE FROM screen_activity WHERE ScreenCode = @ScreenCode",
                        new { ScreenCode = screenCode });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteScreenActivity failed for screen '{screenCode}': {ex}");
            }
        }

        /// <summary>
        /// Same mapping as the screen loader: flags become booleans and times are made UTC on read.
        /// </summary>
        public List<QueueActivityRecord> LoadAllQueueActivity()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    var rows = connection.Query<QueueActivityRow>("SELECT * FROM queue_activity").ToList();
                    return rows.Select(r => new QueueActivityRecord
                    {
                        QueueGuid = r.QueueGuid,
                        Active = r.Active != 0,
                        ActiveChangedAt = DateTime.Parse(r.ActiveChangedAt).ToUniversalTime(),
                        IsSynced = r.IsSynced != 0
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllQueueActivity failed: {ex}");
                return new List<QueueActivityRecord>();
            }
        }

        /// <summary>
        /// Keyed by QueueGuid alone. The time keeps the caller's Kind in its stored text, as with
        /// screen activity.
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
        /// Sets only the flag. Passing a GUID string in a different form from the stored one
        /// matches nothing, because the comparison is on text.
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
        /// Filtered to unsynced rows, so IsSynced is set to false directly.
        /// </summary>
        public List<QueueActivityRecord> GetUnsyncedQueueActivity()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    var rows = connection.Query<QueueActivityRow>(
                        "SELECT * FROM queue_activity WHERE IsSynced = 0").ToList();
                    return rows.Select(r => new QueueActivityRecord
                    {
                        QueueGuid = r.QueueGuid,
                        Active = r.Active != 0,
                        ActiveChangedAt = DateTime.Parse(r.ActiveChangedAt).ToUniversalTime(),
                        IsSynced = false
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] GetUnsyncedQueueActivity failed: {ex}");
                return new List<QueueActivityRecord>();
            }
        }

        /// <summary>
        /// Like the screen version, only synced rows older than the cutoff are removed, and pending
        /// rows stay.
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

        /// <summary>
        /// Not called by the constructor; the caller decides when to run it. Orders are imported
        /// before items, and each file's own errors are caught inside its helper, so a failed
        /// orders file does not stop the items import.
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
        /// A non-empty list goes through SaveAllBumpedOrders, which first deletes every existing
        /// bumped_orders row. An empty or null result imports nothing, and the file is still
        /// renamed. If reading or parsing throws, the file stays in place and the next call tries
        /// it again.
        /// </summary>
        private void MigrateOrdersJson(string storagePath)
        {
            var filePath = Path.Combine(storagePath, "orders.json");
            if (!File.Exists(filePath)) return;

            try
            {
                var content = File.ReadAllText(filePath);
                var records = JsonConvert.DeserializeObject<List<BumpOrderRecord>>(content);
                if (records != null && records.Count > 0)
                {
                    SaveAllBumpedOrders(records);
                    PluginContext.Log.Info($"[KdsSqliteStorage] Migrated {records.Count} bump order records from orders.json");
                }

                // File.Move throws when the destination already exists, so an old .migrated file
                // is deleted first. After the rename, later calls find no source file and return
                // at once.
                var backupPath = filePath + ".migrated";
                if (File.Exists(backupPath)) File.Delete(backupPath);
                File.Move(filePath, backupPath);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] Failed to migrate orders.json: {ex}");
            }
        }

        /// <summary>
        /// Same flow as MigrateOrdersJson for item bumps: SaveAllBumpedItems replaces the whole
        /// table, then the source file is renamed.
        /// </summary>
        private void MigrateOrderItemsJson(string storagePath)
        {
            var filePath = Path.Combine(storagePath, "ordersItems.json");
            if (!File.Exists(filePath)) return;

            try
            {
                var content = File.ReadAllText(filePath);
                var records = JsonConvert.DeserializeObject<List<BumpItemRecord>>(content);
                if (records != null && records.Count > 0)
                {
                    SaveAllBumpedItems(records);
                    PluginContext.Log.Info($"[KdsSqliteStorage] Migrated {records.Count} bump item records from ordersItems.json");
                }

                var backupPath = filePath + ".migrated";
                if (File.Exists(backupPath)) File.Delete(backupPath);
                File.Move(filePath, backupPath);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] Failed to migrate ordersItems.json: {ex}");
            }
        }

        // ---------------------------------------------------------------------------
        // Журнал показателей кухни
        // ---------------------------------------------------------------------------

        // Ошибка записи не должна ронять плагин — поэтому каждый метод ловит исключение
        // и возвращает результат вызывающему.

        private sealed class KitchenIndicatorRowRow
        {
            /// <summary>
            /// Property names match the column names, so SELECT * fills them through Dapper. Times
            /// and KitchenId stay raw text here and are converted by ParseJournalTime and
            /// ParseJournalGuid.
            /// </summary>
            public string JournalKey { get; set; }
            public string KitchenId { get; set; }
            public string StartedAt { get; set; }
            public string CompletedAt { get; set; }
            public string DeadlineAt { get; set; }
            /// <summary>
            /// 0/1 integer flag; the loader turns any nonzero value into true.
            /// </summary>
            public int DeadlineResolved { get; set; }
            public string LastSeenUtc { get; set; }
        }

        /// <summary>
        /// Загружает весь журнал. <c>false</c> — чтение не удалось, <paramref name="rows"/> тогда <c>null</c>.
        /// </summary>
        public bool TryLoadAllKitchenIndicatorRows(out List<KitchenIndicatorRowRecord> rows)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    var loaded = connection.Query<KitchenIndicatorRowRow>("SELECT * FROM kitchen_indicator_rows").ToList();
                    // Unlike the other loaders, bad values do not fail the load. An unparsable
                    // KitchenId becomes Guid.Empty, a bad time becomes null, and a missing
                    // LastSeenUtc becomes DateTime.MinValue, so that row falls below any age
                    // cutoff.
                    rows = loaded.Select(r => new KitchenIndicatorRowRecord
                    {
                        Key = r.JournalKey,
                        KitchenId = ParseJournalGuid(r.KitchenId),
                        StartedAt = ParseJournalTime(r.StartedAt),
                        CompletedAt = ParseJournalTime(r.CompletedAt),
                        DeadlineAt = ParseJournalTime(r.DeadlineAt),
                        DeadlineResolved = r.DeadlineResolved != 0,
                        LastSeenUtc = ParseJournalTime(r.LastSeenUtc) ?? DateTime.MinValue
                    }).ToList();
                    return true;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] LoadAllKitchenIndicatorRows failed: {ex}");
                rows = null;
                return false;
            }
        }

        /// <summary>
        /// Пакетная запись строк журнала. Пустой и <c>null</c> входы — успешный no-op.
        /// </summary>
        public bool SaveAllKitchenIndicatorRows(IReadOnlyList<KitchenIndicatorRowRecord> rows)
        {
            // Returns true without opening a connection, so callers can pass an empty batch and
            // still treat the result as success.
            if (rows == null || rows.Count == 0)
                return true;
            try
            {
                using (var connection = CreateConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var record in rows)
                    {
                        // A row without a key cannot be addressed by the upsert and is skipped.
                        // Skipped rows do not turn the result into false.
                        if (record == null || string.IsNullOrEmpty(record.Key))
                            continue;

                        // LastSeenUtc — NOT NULL, строку без него не пишем.
                        if (record.LastSeenUtc == null)
                            continue;

                        // Upsert on JournalKey. A repeated key overwrites every column, so the
                        // latest record for a key wins within a batch and across calls.
                        connection.Execute(@"
                            INSERT INTO kitchen_indicator_rows
                                (JournalKey, KitchenId, StartedAt, CompletedAt, DeadlineAt, DeadlineResolved, LastSeenUtc)
                            VALUES
                                (@JournalKey, @KitchenId, @StartedAt, @CompletedAt, @DeadlineAt, @DeadlineResolved, @LastSeenUtc)
                            ON CONFLICT(JournalKey) DO UPDATE SET
                                KitchenId = @KitchenId,
                                StartedAt = @StartedAt,
                                CompletedAt = @CompletedAt,
                                DeadlineAt = @DeadlineAt,
                                DeadlineResolved = @DeadlineResolved,
                                LastSeenUtc = @LastSeenUtc
                        ", new
                        {
                            JournalKey = record.Key,
                            KitchenId = record.KitchenId.ToString("N"),
                            StartedAt = FormatJournalTime(record.StartedAt),
                            CompletedAt = FormatJournalTime(record.CompletedAt),
                            DeadlineAt = FormatJournalTime(record.DeadlineAt),
                            DeadlineResolved = record.DeadlineResolved ? 1 : 0,
                            LastSeenUtc = FormatJournalTime(record.LastSeenUtc)
                        }, transaction);
                    }
                    // One commit for the whole batch. A throw on any row rolls back the rows
                    // written before it, and the method returns false.
                    transaction.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] SaveAllKitchenIndicatorRows failed: {ex}");
                return false;
            }
        }

        /// <summary>Удаление строк журнала по переданным ключам. Пустой/<c>null</c> набор — no-op, а не ошибка.</summary>
        public bool DeleteKitchenIndicatorRows(IReadOnlyCollection<string> keys)
        {
            if (keys == null || keys.Count == 0)
                return true;
            try
            {
                using (var connection = CreateConnection())
                {
                    // Dapper expands the IN @Keys list into one parameter per key. Keys that are
                    // not stored match nothing and still count as success.
                    connection.Execute("DELETE FROM kitchen_indicator_rows WHERE JournalKey IN @Keys", new { Keys = keys });
                    return true;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteKitchenIndicatorRows failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Удаляет строки, чей <c>LastSeenUtc</c> старше <paramref name="cutoff"/>;
        /// при ошибке <paramref name="deleted"/> равен <c>0</c>.
        /// </summary>
        public bool TryDeleteKitchenIndicatorRowsOlderThan(DateTime cutoff, out int deleted)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    // Stored LastSeenUtc is UTC text from FormatJournalTime, but the cutoff is
                    // formatted as passed. A Utc cutoff gives the same Z form, so the text
                    // comparison follows time order.
                    deleted = connection.Execute(
                        "DELETE FROM kitchen_indicator_rows WHERE LastSeenUtc < @Cutoff",
                        new { Cutoff = cutoff.ToString("O") });
                    return true;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsSqliteStorage] DeleteKitchenIndicatorRowsOlderThan failed: {ex}");
                deleted = 0;
                return false;
            }
        }

        /// <summary>
        /// DateTime → ISO-8601 в UTC (<c>…Z</c>) для колонки TEXT. <c>null</c> на входе — вернёт
        /// <c>null</c>, а не исключение.
        /// </summary>
        private static string FormatJournalTime(DateTime? value)
            => value == null ? null : value.Value.ToUniversalTime().ToString("O");

        /// <summary>
        /// Accepts any format Guid.TryParse reads, including the hyphen-free "N" form the writer
        /// stores. Null or garbage gives Guid.Empty instead of throwing.
        /// </summary>
        private static Guid ParseJournalGuid(string value)
            => Guid.TryParse(value, out var guid) ? guid : Guid.Empty;

        /// <summary>
        /// Зеркальный <see cref="FormatJournalTime"/> — ISO-8601 в колонке TEXT обратно в
        /// <see cref="DateTime"/>, пустое/битое значение → <c>null</c>, чтобы одна строка
        /// не роняла загрузку всего журнала.
        /// </summary>
        private static DateTime? ParseJournalTime(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            // RoundtripKind keeps a trailing Z as Kind Utc, so journal times come back in UTC.
            // DateTime.Parse in the bump loaders converts to local instead. InvariantCulture makes
            // parsing independent of the machine's locale.
            return DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var result)
                ? result
                : (DateTime?)null;
        }

        /// <summary>
        /// Only the two selected columns are mapped; LoadScreenOrders groups on ScreenCode and
        /// parses OrderId.
        /// </summary>
        private sealed class ScreenOrderRow
        {
            public string OrderId { get; set; }
            public string ScreenCode { get; set; }
        }

        /// <summary>
        /// DishCount is long to hold SQLite's 64-bit integer. The loader narrows it to int only
        /// when it is above zero.
        /// </summary>
        private class BalanceAssignmentRow
        {
            public string KitchenOrderId { get; set; }
            public string ItemId { get; set; }
            public string CookingPlaceId { get; set; }
            public string QueueTypeId { get; set; }
            public string QueueCode { get; set; }
            public string QueueId { get; set; }
            public long DishCount { get; set; }
            public string CreatedAt { get; set; }
        }

        /// <summary>
        /// BumpedAt holds the UTC "O" text that the load methods parse back.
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
        /// Status is the raw integer stored per order and screen; UpdatedAt is the write time set
        /// by UpsertVirtualStatus.
        /// </summary>
        private class VirtualStatusRow
        {
            public string OrderId { get; set; }
            public string ScreenCode { get; set; }
            public int Status { get; set; }
            public string UpdatedAt { get; set; }
        }

        /// <summary>
        /// Active and IsSynced are read as 0/1 integers, because SQLite has no boolean type.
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
        /// Same integer flags as ScreenActivityRow, keyed by QueueGuid.
        /// </summary>
        private class QueueActivityRow
        {
            public string QueueGuid { get; set; }
            public int Active { get; set; }
            public string ActiveChangedAt { get; set; }
            public int IsSynced { get; set; }
        }
    }
}
