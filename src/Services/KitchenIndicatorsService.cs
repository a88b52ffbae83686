/*
 * Computes four cook indicators for every set of working kitchens that a screen with an enabled
 * role covers: rows in progress, overdue rows, the share of rows finished on time within the
 * window, and the average cooking time within the window. Recalculate groups screens by the sorted
 * set of their kitchens. It walks the order snapshot once to count current rows and update an
 * in-memory journal keyed by row id, then reads that journal to compute the window indicators. One
 * lock guards the journal, the change signatures and the log-once flags. Each indicator block
 * fails on its own and is reported as not available while the others keep their values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Рассчитывает для экранов, роль которых включает показатели повара, четыре показателя по набору рабочих кухонь:
    /// в работе, просрочено, вовремя (за окно) и среднее время приготовления (за окно).
    ///
    /// Завершённые строки фиксируются в журнале отсечки, который при наличии хранилища сохраняется в kds.db
    /// и поднимается после рестарта плагина.
    /// </summary>
    public sealed class KitchenIndicatorsService
    {
        /// <summary>Окно расчёта показателей «вовремя» и «среднее время»: завершённые строки за последние 15 минут.</summary>
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

        /// <summary>Глубина хранения журнала.</summary>
        private static readonly TimeSpan JournalRetention = TimeSpan.FromHours(2);

        /// <summary>
        /// Как часто журнал полностью сбрасывается в kds.db. Между полными сбросами пишутся только изменившиеся строки
        /// и удалённые ключи (см. PersistJournal).
        /// </summary>
        private static readonly TimeSpan JournalPersistInterval = TimeSpan.FromMinutes(5);


        /// <summary>Результат гейта роли: расчёт по роли включается только при выполнении всех трёх условий.</summary>
        private enum IndicatorsGate
        {
            /// <summary>Условия выполнены — расчёт идёт.</summary>
            Enabled,
            /// <summary>У экрана нет роли — показатели не считаются.</summary>
            NoRole,
            /// <summary>Роль экрана отсутствует в текущей коллекции справочника Roles (устарела) — показатели не считаются.</summary>
            RoleNotFound,
            /// <summary>У роли выключен флаг display.showCookIndicators — показатели не считаются.</summary>
            SettingDisabled,
        }

        /// <summary>Чем закончилось определение дедлайна строки в текущем цикле.</summary>
        private enum DeadlineOutcome
        {
            /// <summary>Дедлайн был зафиксирован раньше и не пересчитывался.</summary>
            AlreadyFixed,
            /// <summary>Дедлайн определён.</summary>
            Resolved,
            /// <summary>Нет планового начала.</summary>
            NoPlannedStart,
            /// <summary>Нет нормы.</summary>
            NoNorm,
        }

        /// <summary>
        /// Result of ResolveDeadline: the deadline when one could be built, the reason when it
        /// could not, and whether the norm came from the provider's planned norm instead of the
        /// row's own cooking time.
        /// </summary>
        private readonly struct DeadlineResolution
        {
            public readonly DateTime? DeadlineAt;
            public readonly DeadlineOutcome Outcome;
            public readonly bool PredictedNormUsed;

            public DeadlineResolution(DateTime? deadlineAt, DeadlineOutcome outcome, bool predictedNormUsed)
            {
                DeadlineAt = deadlineAt;
                Outcome = outcome;
                PredictedNormUsed = predictedNormUsed;
            }
        }

        /// <summary>Срез одного уровня строки заказа (блюдо либо "отдельный" модификатор) без привязки к подклассу провайдера.</summary>
        private sealed class RowView
        {
            public Guid Id;
            /// <summary>
            /// Guid.Empty when the row has no kitchen, which CountCurrentRows counts as outside
            /// scope.
            /// </summary>
            public Guid KitchenId;
            public bool Deleted;
            public KDSItemKitchenStatus KdsStatus;
            /// <summary>
            /// All four timestamps are already normalized to UTC, or null for missing or boundary
            /// values.
            /// </summary>
            public DateTime? EstimatedCookingBeginTime;
            public DateTime? Processing1BeginTime;
            public DateTime? Processing4BeginTime;
            public DateTime? ProcessingCompleteTime;
            public TimeSpan? RowCookingTime;
            public IProduct Product;
            /// <summary>
            /// Product of the secondary component of a compound item, null for product items and
            /// modifiers; it is asked for a norm only when neither the row cooking time nor Product
            /// yields one.
            /// </summary>
            public IProduct FallbackProduct;

            /// <summary>
            /// Builds the view of a dish row. The status is mapped with the same packed-status flag
            /// that ResolveCompletedAt later uses, so the status and the completion timestamp are
            /// read under one setting.
            /// </summary>
            public static RowView FromItem(IKitchenOrderCookingItem item, bool packedStatusOnCookingEnabled)
            {
                return new RowView
                {
                    Id = item.Id,
                    KitchenId = item.Kitchen?.Id ?? Guid.Empty,
                    Deleted = item.Deleted,
                    KdsStatus = KitchenItemStatusMapper.MapRowStatus(
                        item.ProcessingStatus,
                        packedStatusOnCookingEnabled,
                        hasEstimatedCookingBeginTime: item.EstimatedCookingBeginTime.HasValue,
                        isDeleted: item.Deleted),
                    EstimatedCookingBeginTime = NormalizeTime(item.EstimatedCookingBeginTime),
                    Processing1BeginTime = NormalizeTime(item.Processing1BeginTime),
                    Processing4BeginTime = NormalizeTime(item.Processing4BeginTime),
                    ProcessingCompleteTime = NormalizeTime(item.ProcessingCompleteTime),
                    RowCookingTime = item.CookingTime,
                    Product = ResolveProduct(item),
                    FallbackProduct = ResolveSecondaryProduct(item),
                };
            }

            /// <summary>
            /// Same mapping for a separate modifier. A modifier carries a single product, so
            /// FallbackProduct stays null and only that product or the row cooking time can supply
            /// a norm.
            /// </summary>
            public static RowView FromModifier(IKitchenOrderModifierItem modifier, bool packedStatusOnCookingEnabled)
            {
                return new RowView
                {
                    Id = modifier.Id,
                    KitchenId = modifier.Kitchen?.Id ?? Guid.Empty,
                    Deleted = modifier.Deleted,
                    KdsStatus = KitchenItemStatusMapper.MapRowStatus(
                        modifier.ProcessingStatus,
                        packedStatusOnCookingEnabled,
                        hasEstimatedCookingBeginTime: modifier.EstimatedCookingBeginTime.HasValue,
                        isDeleted: modifier.Deleted),
                    EstimatedCookingBeginTime = NormalizeTime(modifier.EstimatedCookingBeginTime),
                    Processing1BeginTime = NormalizeTime(modifier.Processing1BeginTime),
                    Processing4BeginTime = NormalizeTime(modifier.Processing4BeginTime),
                    ProcessingCompleteTime = NormalizeTime(modifier.ProcessingCompleteTime),
                    RowCookingTime = modifier.CookingTime,
                    Product = modifier.Product,
                };
            }

            /// <summary>
            /// A product item gives its own product and a compound item gives its primary
            /// component's product. Any other item type yields null, which leaves the row cooking
            /// time and the fallback product as the only norm sources.
            /// </summary>
            private static IProduct ResolveProduct(IKitchenOrderCookingItem item)
            {
                switch (item)
                {
                    case IKitchenOrderProductItem product:
                        return product.Product;
                    case IKitchenOrderCompoundItem compound:
                        return compound.PrimaryComponent?.Product;
                    default:
                        return null;
                }
            }

            private static IProduct ResolveSecondaryProduct(IKitchenOrderCookingItem item)
            {
                return item is IKitchenOrderCompoundItem compound ? compound.SecondaryComponent?.Product : null;
            }
        }

        /// <summary>Запись журнала отсечки: кухня строки и зафиксированные моменты начала, готовности и дедлайна.</summary>
        private sealed class IndicatorRowState
        {
            /// <summary>
            /// Rewritten on every sighting of the row. The window counts route the entry to scopes
            /// by this kitchen, and PurgeJournal drops the entry once the kitchen belongs to no
            /// active scope.
            /// </summary>
            public Guid KitchenId;
            /// <summary>Фактическое начало готовки строки.</summary>
            public DateTime? StartedAt;
            /// <summary>Момент готовности строки.</summary>
            public DateTime? CompletedAt;
            /// <summary>Дедлайн строки: плановое начало + норма.</summary>
            public DateTime? DeadlineAt;
            /// <summary>
            /// Set once a deadline was found. While it is set, CountCurrentRows keeps DeadlineAt
            /// and does not recompute it, so a later change of planned start or norm does not move
            /// the deadline. It is cleared only when a completed row returns to work.
            /// </summary>
            public bool DeadlineResolved;
            /// <summary>
            /// nowUtc of the last cycle that saw the row in the cooking contour. It drives the
            /// purge of unfinished rows and decides which entries a full save writes.
            /// </summary>
            public DateTime LastSeenUtc;
        }

        /// <summary>Статистика одного цикла расчёта для лога.</summary>
        private sealed class CycleStats
        {
            public int OrdersSeen;
            public int RowsSeen;
            public int Deleted;
            /// <summary>
            /// Deleted rows whose journal entry actually existed and was removed, so they drop out
            /// of the window indicators.
            /// </summary>
            public int RemovedFromWindow;
            /// <summary>
            /// Rows with no kitchen, or with a kitchen that belongs to no active scope.
            /// </summary>
            public int OutsideScope;
            /// <summary>
            /// Rows whose mapped status is neither ready to cook, started nor completed; they never
            /// touch the journal.
            /// </summary>
            public int NotInContour;
            public bool PackedStatusOnCookingEnabled;
            public bool IsPeakMode;
        }

        /// <summary>Подсчёт строк текущего снимка по наборам кухонь.</summary>
        private sealed class RowCounts
        {
            /// <summary>
            /// Keyed by scope key. A scope that is missing from the dictionary means zero, and
            /// BuildDto reads it as 0.
            /// </summary>
            public readonly Dictionary<string, int> InProgress = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> Overdue = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, ScopeStats> Stats = new Dictionary<string, ScopeStats>(StringComparer.Ordinal);

            /// <summary>
            /// Creates the stats on first use, so only scopes that had at least one counted row
            /// appear in Stats.
            /// </summary>
            public ScopeStats GetStats(string scopeKey)
            {
                if (!Stats.TryGetValue(scopeKey, out var stats))
                {
                    stats = new ScopeStats();
                    Stats[scopeKey] = stats;
                }

                return stats;
            }

            public void IncrementInProgress(string scopeKey)
            {
                InProgress[scopeKey] = InProgress.TryGetValue(scopeKey, out var count) ? count + 1 : 1;
            }

            public void IncrementOverdue(string scopeKey)
            {
                Overdue[scopeKey] = Overdue.TryGetValue(scopeKey, out var count) ? count + 1 : 1;
            }
        }

        /// <summary>
        /// Per-scope diagnostic counters of one cycle. They feed the change signature and the
        /// values log line, not the DTO.
        /// </summary>
        private sealed class ScopeStats
        {
            /// <summary>
            /// Every in-contour row adds one per scope. Completed, Started and Ready split that
            /// total, so they always sum to Rows.
            /// </summary>
            public int Rows;
            public int Started;
            public int Ready;
            public int Completed;
            public int ReturnedToWork;
            /// <summary>
            /// NoPlannedStart, NoNorm and PredictedNormUsed are counted only in cycles where the
            /// deadline is actually recomputed. Rows with an already fixed deadline add nothing to
            /// them.
            /// </summary>
            public int NoPlannedStart;
            public int NoNorm;
            public int PredictedNormUsed;
        }

        /// <summary>Подсчёты по завершённым строкам окна.</summary>
        private sealed class WindowCounts
        {
            /// <summary>
            /// Filled by CountWindowOnTime with every active scope preset to zero. Only entries
            /// that have a deadline are counted here.
            /// </summary>
            public readonly Dictionary<string, int> Completed = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> OnTime = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Filled only by CountWindowAverage. A scope with no measurable row is absent, which
            /// leaves the DTO average unset.
            /// </summary>
            public readonly Dictionary<string, double> AverageSeconds = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Source of peak-mode detection and of the planned norms used when a row has no cooking
        /// time.
        /// </summary>
        private readonly IKitchenCookingTimeProvider _cookingTimeProvider;
        /// <summary>
        /// Supplies PackedStatusOnCookingEnabled, which CountCurrentRows reads once per cycle.
        /// </summary>
        private readonly IRestaurantCacheService _restaurantCache;

        /// <summary>
        /// Comma-joined names of the failed blocks from the last logged failure, or null when the
        /// last cycle had none.
        /// </summary>
        private string _lastFailureSignature;
        /// <summary>
        /// Set while the snapshot is missing, so the warning is written once and the recovery
        /// message only after it.
        /// </summary>
        private bool _nullSnapshotLogged;
        private bool _peakDetectionFailedLogged;
        /// <summary>
        /// Counts of scopes and skipped screens from the last configuration log line;
        /// LogScopeConfiguration writes only when they change.
        /// </summary>
        private string _lastScopeSignature;

        // Состояние журнала и подписи показателей защищает этот лок; снимок заказов приходит сюда уже готовым.
        private readonly object _sync = new object();
        /// <summary>
        /// Rows seen in the cooking contour, keyed by row id in "N" format. That key is also the
        /// storage key, so memory and storage entries match one to one.
        /// </summary>
        private readonly Dictionary<string, IndicatorRowState> _journal =
            new Dictionary<string, IndicatorRowState>(StringComparer.Ordinal);

        /// <summary>
        /// Last published signature per scope. PublishIfChanged uses it to log values only on
        /// change, and ForgetInactiveScopes drops entries for scopes that are no longer configured.
        /// </summary>
        private readonly Dictionary<string, string> _lastSignatureByScope =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Scopes currently logged as having at least one unavailable indicator. Recovery is logged
        /// when a scope leaves this set.
        /// </summary>
        private readonly HashSet<string> _unavailableScopes =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Журнал отсечки в kds.db; null — персистентность отключена (тогда после рестарта плагина журнал стартует с нуля).</summary>
        private readonly IKitchenIndicatorsJournalStore _journalStore;

        /// <summary>Журнал уже был поднят из хранилища (один раз за жизнь процесса).</summary>
        private bool _journalRestored;

        // Ключи журнала, изменившиеся после последнего сброса в хранилище.
        private readonly HashSet<string> _dirtyJournalKeys = new HashSet<string>(StringComparer.Ordinal);

        // Ключи журнала, удалённые из памяти и ещё не удалённые из хранилища.
        private readonly HashSet<string> _journalKeysToDelete = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// DateTime.MinValue forces a full save on the first PersistJournal call that has a store.
        /// </summary>
        private DateTime _lastFullSaveUtc = DateTime.MinValue;
        /// <summary>
        /// Shared by PruneExpiredJournalStorage and the full save. A successful prune during a full
        /// save therefore also postpones the idle prune by one interval.
        /// </summary>
        private DateTime _lastStoragePruneUtc = DateTime.MinValue;
        /// <summary>
        /// Keeps storage failures to one warning until a flush fully succeeds again.
        /// </summary>
        private bool _journalStoreFailedLogged;

        /// <summary>
        /// The provider and the restaurant cache are required and throw when null. A null journal
        /// store only switches persistence off: RestoreJournal and PersistJournal then keep the
        /// journal in memory only.
        /// </summary>
        public KitchenIndicatorsService(
            IKitchenCookingTimeProvider cookingTimeProvider,
            IRestaurantCacheService restaurantCache,
            IKitchenIndicatorsJournalStore journalStore = null)
        {
            _cookingTimeProvider = cookingTimeProvider ?? throw new ArgumentNullException(nameof(cookingTimeProvider));
            _restaurantCache = restaurantCache ?? throw new ArgumentNullException(nameof(restaurantCache));
            _journalStore = journalStore;

            LogInfo("[KitchenIndicators] Initialized. Provider='" + _cookingTimeProvider.GetType().Name + "', " +
                    string.Format("window={0}min, journalRetention={1}h, ", Window.TotalMinutes, JournalRetention.TotalHours) +
                    "journalPersistence=" + (_journalStore == null ? "OFF (in-memory only)" : "ON (kds.db)"));
        }

        /// <summary>
        /// Пересчитывает показатели для всех экранов настроек. Возвращает показатели по коду экрана; экраны без
        /// включённых показателей в результат не попадают.
        /// </summary>
        public Dictionary<string, KitchenIndicatorsDto> Recalculate(
            IEnumerable<IKitchenOrder> kitchenOrders,
            KdsSettingsData settings,
            DateTime nowUtc)
        {
            // Maps screen code to the DTO of its kitchen set. Screens that share a set receive the
            // same DTO instance: screens A and B, both with kitchens K1 and K2, map to one scope
            // key, which is computed once and stored under both codes.
            var result = new Dictionary<string, KitchenIndicatorsDto>(StringComparer.Ordinal);
            // With no screens, nothing is computed and neither the journal nor the storage is
            // touched.
            if (settings?.Screens == null || settings.Screens.Count == 0)
            {
                return result;
            }

            // scopePlaces maps a scope key to its kitchen set. screenScopes maps a screen code to
            // its scope key.
            var scopePlaces = new Dictionary<string, HashSet<Guid>>(StringComparer.Ordinal);
            var screenScopes = new Dictionary<string, string>(StringComparer.Ordinal);
            var screensWithoutRole = 0;
            var screensWithRoleMissing = 0;
            var screensWithSettingDisabled = 0;
            var screensWithoutWorkingKitchens = 0;

            foreach (var screen in settings.Screens)
            {
                // Screens without a code are skipped silently and do not appear in any skip
                // counter.
                if (screen == null || string.IsNullOrEmpty(screen.Code))
                {
                    continue;
                }

                // The gate checks run in the order no role, role missing, flag off, so every
                // skipped screen lands in exactly one counter.
                var gate = ResolveIndicatorsGate(screen, settings);
                if (gate == IndicatorsGate.NoRole)
                {
                    screensWithoutRole++;
                    continue;
                }

                if (gate == IndicatorsGate.RoleNotFound)
                {
                    screensWithRoleMissing++;
                    continue;
                }

                if (gate == IndicatorsGate.SettingDisabled)
                {
                    screensWithSettingDisabled++;
                    continue;
                }

                // Kitchens are checked only after the gate passes, so this counter holds only
                // screens with an enabled role but no working kitchens.
                var places = GetWorkingKitchens(screen);
                if (places.Count == 0)
                {
                    screensWithoutWorkingKitchens++;
                    continue;
                }

                // Identical kitchen sets give the same key whatever the predicate order, so
                // screens that share a set also share one calculation. A later screen overwrites
                // scopePlaces with an equal set.
                var scopeKey = BuildKitchenSetKey(places);
                screenScopes[screen.Code] = scopeKey;
                scopePlaces[scopeKey] = places;
            }

            // A kitchen can belong to several scopes. With screen A on {K1} and screen B on {K1,
            // K2}, K1 maps to both keys, and a K1 row is counted in both scopes.
            var kitchenToScopes = BuildKitchenToScopes(scopePlaces);
            // Union of all active kitchens; PurgeJournal drops journal entries whose kitchen is
            // outside it.
            var activeKitchens = new HashSet<Guid>(scopePlaces.Values.SelectMany(places => places));

            // Logged only when the counts change, so a steady configuration writes one line.
            LogScopeConfiguration(scopePlaces.Count, screensWithoutRole, screensWithRoleMissing, screensWithSettingDisabled, screensWithoutWorkingKitchens);
            // With no active scope, the in-memory journal is neither restored nor changed. Only
            // expired storage rows are pruned, at most once per flush interval.
            if (scopePlaces.Count == 0)
            {
                PruneExpiredJournalStorage(nowUtc);
                return result;
            }

            lock (_sync)
            {
                // The journal is restored lazily under the lock. If loading fails, the flag stays
                // false and the restore is tried again next cycle.
                if (!_journalRestored)
                {
                    RestoreJournal(nowUtc);
                }

                // Forgetting the signatures of removed scopes makes a scope that comes back log
                // its values again.
                ForgetInactiveScopes(scopePlaces.Keys);

                var failedBlocks = new List<string>();
                var failureMessages = new List<string>();

                // Block names build the failure signature; the messages go into the error log
                // line.
                void MarkFailed(string block, Exception exception)
                {
                    failedBlocks.Add(block);
                    failureMessages.Add(block + ": " + exception.Message);
                }

                // Without a snapshot, all four availability flags stay false and no counting or
                // purge runs. DTOs are still built and returned as not available, and
                // PersistJournal still runs.
                var snapshotAvailable = kitchenOrders != null;
                if (!snapshotAvailable)
                {
                    LogSnapshotUnavailableOnce();
                }
                else
                {
                    LogSnapshotAvailableAgain();
                }

                CycleStats cycle = null;
                RowCounts counts = null;
                WindowCounts onTime = null;
                WindowCounts average = null;
                // Each flag starts equal to snapshot availability and is cleared only by the
                // failure of its own block.
                var inProgressAvailable = snapshotAvailable;
                var overdueAvailable = snapshotAvailable;
                var onTimeAvailable = snapshotAvailable;
                var averageAvailable = snapshotAvailable;

                if (snapshotAvailable)
                {
                    try
                    {
                        // Must run before the window counts, because it writes the CompletedAt,
                        // StartedAt and deadlines that they read in the same cycle. If it throws
                        // partway, journal entries updated before the exception stay and are used
                        // by the window counts.
                        counts = CountCurrentRows(kitchenOrders, kitchenToScopes, nowUtc, out cycle);
                    }
                    catch (Exception ex)
                    {
                        inProgressAvailable = false;
                        overdueAvailable = false;
                        MarkFailed("currentRows", ex);
                    }

                    try
                    {
                        // The on-time block is isolated, so its failure leaves in-progress,
                        // overdue and average available.
                        onTime = CountWindowOnTime(scopePlaces.Keys, kitchenToScopes, nowUtc);
                    }
                    catch (Exception ex)
                    {
                        onTimeAvailable = false;
                        MarkFailed("onTime", ex);
                    }

                    try
                    {
                        average = CountWindowAverage(scopePlaces.Keys, kitchenToScopes, nowUtc);
                    }
                    catch (Exception ex)
                    {
                        averageAvailable = false;
                        MarkFailed("average", ex);
                    }

                    try
                    {
                        // Runs after counting, so rows seen this cycle already carry a fresh
                        // LastSeenUtc. A failure here marks no indicator as unavailable and is
                        // only logged.
                        PurgeJournal(nowUtc, activeKitchens);
                    }
                    catch (Exception ex)
                    {
                        MarkFailed("journalCleanup", ex);
                    }
                }

                var anyChanged = false;
                foreach (var scopeKey in scopePlaces.Keys)
                {
                    KitchenIndicatorsDto dto;
                    ScopeStats stats;
                    try
                    {
                        // counts is null when currentRows failed, and the empty stats then keep
                        // the signature well formed.
                        stats = counts?.GetStats(scopeKey) ?? new ScopeStats();
                        // If building throws, only this scope gets an all-unavailable DTO; the
                        // other scopes keep their values.
                        dto = BuildDto(scopeKey, counts, onTime, average, inProgressAvailable, overdueAvailable, onTimeAvailable, averageAvailable);
                    }
                    catch (Exception ex)
                    {
                        MarkFailed("build:" + ShortScope(scopeKey), ex);
                        stats = new ScopeStats();
                        dto = KitchenIndicatorsDto.Unavailable((int)Window.TotalMinutes);
                    }

                    // Used only for the log line. It comes from the on-time counts, which include
                    // only completed entries that have a deadline.
                    var completedInWindow = onTime != null && onTime.Completed.TryGetValue(scopeKey, out var completed) ? completed : 0;
                    // Returns true only when the scope's signature differs from the last published
                    // one, which also writes the values line.
                    if (PublishIfChanged(scopeKey, dto, stats, completedInWindow))
                    {
                        anyChanged = true;
                    }

                    LogAvailabilityChange(scopeKey, dto);

                    // Scans every screen for each scope, so each screen that maps to this key
                    // receives the DTO.
                    foreach (var screenScope in screenScopes)
                    {
                        if (string.Equals(screenScope.Value, scopeKey, StringComparison.Ordinal))
                        {
                            result[screenScope.Key] = dto;
                        }
                    }
                }

                // The out parameter writes through to cycle as soon as CountCurrentRows starts, so
                // cycle is null only when no snapshot was counted. The summary is logged only in
                // cycles where some scope changed.
                if (anyChanged && cycle != null)
                {
                    LogInfo(string.Format("[KitchenIndicators] cycle: orders={0}, rows={1} ", cycle.OrdersSeen, cycle.RowsSeen) +
                            string.Format("(deleted={0}, removedFromWindow={1}, ", cycle.Deleted, cycle.RemovedFromWindow) +
                            string.Format("outsideScope={0}, notInCookingContour={1}, ", cycle.OutsideScope, cycle.NotInContour) +
                            string.Format("packedStatusOnCookingEnabled={0}, ", cycle.PackedStatusOnCookingEnabled) +
                            string.Format("isPeakMode={0}, groups={1})", cycle.IsPeakMode, scopePlaces.Count));
                }

                LogFailureState(failedBlocks, failureMessages);
                // Runs at the end of every cycle that has a scope, even without a snapshot, so
                // queued deletes and periodic full saves keep going.
                PersistJournal(nowUtc);
            }

            return result;
        }

        /// <summary>
        /// Assembles one scope's DTO from the block results. Values of an unavailable block stay
        /// unset. A scope missing from an available block's dictionaries gets zero, except the
        /// average, which stays unset.
        /// </summary>
        private static KitchenIndicatorsDto BuildDto(
            string scopeKey,
            RowCounts counts,
            WindowCounts onTime,
            WindowCounts average,
            bool inProgressAvailable,
            bool overdueAvailable,
            bool onTimeAvailable,
            bool averageAvailable)
        {
            var dto = new KitchenIndicatorsDto
            {
                WindowMinutes = (int)Window.TotalMinutes,
                InProgressAvailable = inProgressAvailable,
                OverdueAvailable = overdueAvailable,
                OnTimeAvailable = onTimeAvailable,
                AverageAvailable = averageAvailable
            };

            if (inProgressAvailable && counts != null)
            {
                dto.InProgress = counts.InProgress.TryGetValue(scopeKey, out var inProgress) ? inProgress : 0;
            }

            if (overdueAvailable && counts != null)
            {
                dto.Overdue = counts.Overdue.TryGetValue(scopeKey, out var overdue) ? overdue : 0;
            }

            if (onTimeAvailable && onTime != null)
            {
                dto.CompletedCount = onTime.Completed.TryGetValue(scopeKey, out var completed) ? completed : 0;
                dto.OnTimeCount = onTime.OnTime.TryGetValue(scopeKey, out var onTimeCount) ? onTimeCount : 0;
                // On-time needs at least one completed row with a deadline. With none,
                // CompletedCount stays 0 and both count and percent are cleared. Example: 7 of 9
                // on time gives 100 * 7 / 9 = 77.77…, rounded to 77.8.
                if (dto.CompletedCount > 0)
                {
                    dto.OnTimePercent = Math.Round(100d * dto.OnTimeCount.Value / dto.CompletedCount.Value, 1, MidpointRounding.AwayFromZero);
                }
                else
                {
                    dto.OnTimeCount = null;
                    dto.OnTimePercent = null;
                }
            }

            if (averageAvailable && average != null && average.AverageSeconds.TryGetValue(scopeKey, out var averageSeconds))
            {
                // Rounded to whole seconds and formatted by FormatDuration: 125.5 s becomes 126
                // and "02:06".
                dto.AverageSeconds = Math.Round(averageSeconds, MidpointRounding.AwayFromZero);
                dto.AverageFormatted = FormatDuration(averageSeconds);
            }

            return dto;
        }

        /// <summary>
        /// Logs only when a scope enters or leaves the unavailable state. A change in which
        /// indicators are unavailable, for example from onTime to average, is not logged again
        /// because Add returns false.
        /// </summary>
        private void LogAvailabilityChange(string scopeKey, KitchenIndicatorsDto dto)
        {
            var unavailable = DescribeUnavailable(dto);
            if (unavailable == null)
            {
                if (_unavailableScopes.Remove(scopeKey))
                {
                    LogInfo("[KitchenIndicators] scope=" + ShortScope(scopeKey) + " calculation recovered - indicators are available again.");
                }

                return;
            }

            if (_unavailableScopes.Add(scopeKey))
            {
                LogWarn("[KitchenIndicators] scope=" + ShortScope(scopeKey) + " indicators unavailable (not available): " + unavailable +
                        ". The remaining indicators keep showing values.");
            }
        }

        /// <summary>
        /// Lists the unavailable indicators in a fixed order, or returns null when all four are
        /// available.
        /// </summary>
        private static string DescribeUnavailable(KitchenIndicatorsDto dto)
        {
            var names = new List<string>();
            if (!dto.InProgressAvailable)
            {
                names.Add("inProgress");
            }

            if (!dto.OverdueAvailable)
            {
                names.Add("overdue");
            }

            if (!dto.OnTimeAvailable)
            {
                names.Add("onTime");
            }

            if (!dto.AverageAvailable)
            {
                names.Add("average");
            }

            return names.Count != 0 ? string.Join(", ", names) : null;
        }

        /// <summary>
        /// Writes an error only when the set of failed blocks changes, and one recovery line when a
        /// cycle has no failures after failures.
        /// </summary>
        private void LogFailureState(List<string> failedBlocks, List<string> failureMessages)
        {
            if (failedBlocks.Count == 0)
            {
                if (_lastFailureSignature != null)
                {
                    _lastFailureSignature = null;
                    LogInfo("[KitchenIndicators] Calculation fully recovered - all indicators are updated normally again.");
                }

                return;
            }

            // Recalculate adds the blocks in a fixed order, so the same failures give the same
            // signature. Only block names are compared, so new exception messages for the same
            // blocks are not logged.
            var signature = string.Join(",", failedBlocks);
            if (string.Equals(signature, _lastFailureSignature, StringComparison.Ordinal))
            {
                return;
            }

            _lastFailureSignature = signature;
            LogError("[KitchenIndicators] Partial calculation failure - unavailable indicators are shown as not available, the rest keep values. " +
                     string.Join("; ", failureMessages));
        }

        /// <summary>
        /// The signature holds the values, the diagnostic counters and four availability bits,
        /// formatted with the invariant culture. Unset values format as empty text. Because the
        /// average is already rounded, a change under half a second is not logged.
        /// </summary>
        private bool PublishIfChanged(string scopeKey, KitchenIndicatorsDto dto, ScopeStats stats, int completedInWindow)
        {
            var signature = string.Format(
                CultureInfo.InvariantCulture,
                "ip={0};od={1};ot={2}/{3};av={4};rows={5};started={6};ready={7};completed={8};returned={9};noStart={10};noNorm={11};predNorm={12};avail={13}{14}{15}{16}",
                dto.InProgress,
                dto.Overdue,
                dto.OnTimeCount,
                dto.CompletedCount,
                dto.AverageSeconds,
                stats.Rows,
                stats.Started,
                stats.Ready,
                stats.Completed,
                stats.ReturnedToWork,
                stats.NoPlannedStart,
                stats.NoNorm,
                stats.PredictedNormUsed,
                dto.InProgressAvailable ? 1 : 0,
                dto.OverdueAvailable ? 1 : 0,
                dto.OnTimeAvailable ? 1 : 0,
                dto.AverageAvailable ? 1 : 0);

            if (_lastSignatureByScope.TryGetValue(scopeKey, out var lastSignature) && lastSignature == signature)
            {
                return false;
            }

            // Stored before logging, so the next cycle with the same values returns false.
            _lastSignatureByScope[scopeKey] = signature;

            var onTimeText = dto.OnTimeAvailable && dto.OnTimePercent.HasValue
                ? dto.OnTimePercent.Value.ToString(CultureInfo.InvariantCulture) + "%"
                : "n/a";
            // An available average that is still unset (no measured rows) is also shown as n/a.
            var averageText = dto.AverageAvailable ? dto.AverageFormatted ?? "n/a" : "n/a";

            LogInfo("[KitchenIndicators] scope=" + ShortScope(scopeKey) +
                    " values: inProgress=" + ShowInt(dto.InProgress, dto.InProgressAvailable) +
                    ", overdue=" + ShowInt(dto.Overdue, dto.OverdueAvailable) +
                    ", onTime=" + onTimeText +
                    "(" + ShowInt(dto.CompletedCount, dto.OnTimeAvailable) +
                    "), avg=" + averageText +
                    "; " +
                    string.Format("rows: total={0}, started={1}, ready={2}, completed={3}, ", stats.Rows, stats.Started, stats.Ready, stats.Completed) +
                    string.Format("returnedToWork={0}, completedInWindow={1}; ", stats.ReturnedToWork, completedInWindow) +
                    string.Format("skipped: noPlannedStart={0}, noNorm={1} (predictedNormUsed={2})", stats.NoPlannedStart, stats.NoNorm, stats.PredictedNormUsed));
            return true;
        }

        private static string ShowInt(int? value, bool available)
        {
            if (!available || !value.HasValue)
            {
                return "n/a";
            }

            return value.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Short label for logs: the first 8 characters of the key, which are the start of the
        /// first kitchen id, plus the kitchen count. Commas plus one gives the count, so a
        /// two-kitchen key starting "0f3a9c21" gives "0f3a9c21/2".
        /// </summary>
        private static string ShortScope(string scopeKey)
        {
            if (string.IsNullOrEmpty(scopeKey))
            {
                return "?";
            }

            var kitchenCount = 1;
            foreach (var ch in scopeKey)
            {
                if (ch == ',')
                {
                    kitchenCount++;
                }
            }

            return scopeKey.Substring(0, Math.Min(8, scopeKey.Length)) + "/" + kitchenCount;
        }

        /// <summary>
        /// Together with LogSnapshotAvailableAgain, this logs one warning per outage and one
        /// recovery line.
        /// </summary>
        private void LogSnapshotUnavailableOnce()
        {
            if (_nullSnapshotLogged)
            {
                return;
            }

            _nullSnapshotLogged = true;
            LogWarn("[KitchenIndicators] Kitchen orders snapshot is unavailable - all four indicators are shown as not available. " +
                    "The message is logged once until the snapshot becomes available again.");
        }

        private void LogSnapshotAvailableAgain()
        {
            if (!_nullSnapshotLogged)
            {
                return;
            }

            _nullSnapshotLogged = false;
            LogInfo("[KitchenIndicators] Kitchen orders snapshot is available again - indicators are calculated normally.");
        }

        /// <summary>
        /// Keys are copied with ToList first, because removing from a collection while enumerating
        /// it throws.
        /// </summary>
        private void ForgetInactiveScopes(ICollection<string> activeScopeKeys)
        {
            foreach (var key in _lastSignatureByScope.Keys.Where(key => !activeScopeKeys.Contains(key)).ToList())
            {
                _lastSignatureByScope.Remove(key);
            }

            foreach (var key in _unavailableScopes.Where(key => !activeScopeKeys.Contains(key)).ToList())
            {
                _unavailableScopes.Remove(key);
            }
        }

        /// <summary>Рабочие кухни экрана: места приготовления из предикатов с заданным BumpToStatus.</summary>
        private static HashSet<Guid> GetWorkingKitchens(KdsScreenDto screen)
        {
            // Only predicates that bump to some status and name a production place count.
            // Empty-guid places are dropped so they can never form a scope.
            var places = new HashSet<Guid>();
            var predicates = screen?.MainItemPredicates;
            if (predicates == null)
            {
                return places;
            }

            foreach (var predicate in predicates)
            {
                if (predicate != null && predicate.BumpToStatus.HasValue && predicate.ProductionPlace != Guid.Empty)
                {
                    places.Add(predicate.ProductionPlace);
                }
            }

            return places;
        }

        private static string BuildKitchenSetKey(HashSet<Guid> places)
        {
            // Sorting by Guid and joining in "N" format makes the key independent of predicate
            // order: {K2, K1} and {K1, K2} give the same key.
            return string.Join(",", places.OrderBy(id => id).Select(id => id.ToString("N")));
        }

        private static Dictionary<Guid, List<string>> BuildKitchenToScopes(Dictionary<string, HashSet<Guid>> scopePlaces)
        {
            // Inverts scopePlaces so each row finds all the scopes of its kitchen in one lookup.
            var kitchenToScopes = new Dictionary<Guid, List<string>>();
            foreach (var scope in scopePlaces)
            {
                foreach (var kitchenId in scope.Value)
                {
                    if (!kitchenToScopes.TryGetValue(kitchenId, out var scopes))
                    {
                        scopes = new List<string>();
                        kitchenToScopes[kitchenId] = scopes;
                    }

                    if (!scopes.Contains(scope.Key))
                    {
                        scopes.Add(scope.Key);
                    }
                }
            }

            return kitchenToScopes;
        }

        private static IndicatorsGate ResolveIndicatorsGate(KdsScreenDto screen, KdsSettingsData settings)
        {
            // The role is looked up by guid in settings.Roles. A missing Display block or flag
            // counts as disabled.
            if (screen?.RoleGuid.HasValue != true)
            {
                return IndicatorsGate.NoRole;
            }

            if (settings?.Roles == null || !settings.Roles.TryGetValue(screen.RoleGuid.Value, out var role) || role == null)
            {
                return IndicatorsGate.RoleNotFound;
            }

            if (!(role.Display?.ShowCookIndicators ?? false))
            {
                return IndicatorsGate.SettingDisabled;
            }

            return IndicatorsGate.Enabled;
        }

        /// <summary>Показывает ли экран показатели повара: роль их включает и у экрана есть рабочие кухни.</summary>
        public static bool ShowsIndicators(KdsScreenDto screen, KdsSettingsData settings)
        {
            // Applies the same gate and kitchen checks that Recalculate uses to admit a screen;
            // only the check for a non-empty screen code is not repeated here.
            return ResolveIndicatorsGate(screen, settings) == IndicatorsGate.Enabled && GetWorkingKitchens(screen).Count > 0;
        }

        private void LogScopeConfiguration(
            int scopeCount,
            int screensWithoutRole,
            int screensWithRoleMissing,
            int screensWithSettingDisabled,
            int screensWithoutWorkingKitchens)
        {
            // Joins the five counts into one signature, so one configuration logs once until any
            // count changes.
            var signature = string.Join("|", scopeCount, screensWithoutRole, screensWithRoleMissing, screensWithSettingDisabled, screensWithoutWorkingKitchens);
            if (string.Equals(signature, _lastScopeSignature, StringComparison.Ordinal))
            {
                return;
            }

            _lastScopeSignature = signature;

            var skipped = string.Format("{0} screen(s) have no role, ", screensWithoutRole) +
                          string.Format("{0} screen(s) have a role missing from the settings, ", screensWithRoleMissing) +
                          string.Format("{0} screen(s) have the role setting ", screensWithSettingDisabled) +
                          "\"showCookIndicators\" disabled or not delivered, " +
                          string.Format("{0} screen(s) have no working kitchens (predicates with BumpToStatus)", screensWithoutWorkingKitchens);

            if (scopeCount == 0)
            {
                LogInfo("[KitchenIndicators] Indicators are not calculated: " + skipped + ". The message is logged once until the configuration changes.");
                return;
            }

            LogInfo(string.Format("[KitchenIndicators] Scope: {0} unique kitchen set(s) to calculate; skipped: {1}.", scopeCount, skipped));
        }

        /// <summary>
        /// Makes one pass over the snapshot. A deleted row removes its journal entry. A row outside
        /// scope or outside the cooking contour is skipped. Every other row creates or refreshes
        /// its journal entry, fixes its deadline once, records completion, and is counted in every
        /// scope of its kitchen.
        /// </summary>
        private RowCounts CountCurrentRows(
            IEnumerable<IKitchenOrder> kitchenOrders,
            Dictionary<Guid, List<string>> kitchenToScopes,
            DateTime nowUtc,
            out CycleStats cycle)
        {
            var counts = new RowCounts();
            cycle = new CycleStats();

            // Read once, so every row in the cycle is mapped and timed under the same setting.
            var packedStatusOnCookingEnabled = _restaurantCache.PackedStatusOnCookingEnabled;
            cycle.PackedStatusOnCookingEnabled = packedStatusOnCookingEnabled;

            bool isPeakMode;
            try
            {
                // Peak mode is asked for in local time. On failure the cycle falls back to normal
                // mode, with one warning until detection works again.
                isPeakMode = _cookingTimeProvider.IsPeakModeNow(nowUtc.ToLocalTime());
                if (_peakDetectionFailedLogged)
                {
                    _peakDetectionFailedLogged = false;
                    LogInfo("[KitchenIndicators] Peak mode detection works again - peak/normal cooking norms are applied by schedule.");
                }
            }
            catch (Exception ex)
            {
                if (!_peakDetectionFailedLogged)
                {
                    _peakDetectionFailedLogged = true;
                    LogWarn("[KitchenIndicators] Peak mode detection failed: " + ex.Message +
                            ". Fallback to normal cooking mode (product cooking norm). The message is logged once until peak mode detection recovers.");
                }

                isPeakMode = false;
            }

            cycle.IsPeakMode = isPeakMode;

            foreach (var order in kitchenOrders)
            {
                // Orders without items are skipped and are not counted in OrdersSeen.
                if (order?.Items == null)
                {
                    continue;
                }

                cycle.OrdersSeen++;
                foreach (var row in EnumerateRows(order, packedStatusOnCookingEnabled))
                {
                    cycle.RowsSeen++;
                    // The journal entry is removed and queued for deletion from storage, so a
                    // deleted row that had completed drops out of the window indicators.
                    if (row.Deleted)
                    {
                        cycle.Deleted++;
                        if (RemoveJournalEntries(row.Id))
                        {
                            cycle.RemovedFromWindow++;
                        }

                        continue;
                    }

                    // These rows neither create nor refresh a journal entry.
                    if (row.KitchenId == Guid.Empty || !kitchenToScopes.TryGetValue(row.KitchenId, out var scopes))
                    {
                        cycle.OutsideScope++;
                        continue;
                    }

                    // Completion is checked first in the counting below, so a status that is both
                    // started and completed counts as completed.
                    var completed = IsCompleted(row.KdsStatus);
                    var started = IsStarted(row.KdsStatus);
                    var readyToCook = row.KdsStatus == KDSItemKitchenStatus.ReadyToCook;
                    if (!completed && !started && !readyToCook)
                    {
                        cycle.NotInContour++;
                        continue;
                    }

                    // completedAt can be null for a completed row whose timestamp is missing. The
                    // entry then keeps its previous CompletedAt. StartedAt is derived only when
                    // completion is known.
                    var completedAt = completed ? ResolveCompletedAt(row, packedStatusOnCookingEnabled) : null;
                    var startedAt = completedAt.HasValue ? ResolveActualStart(row, completedAt) : null;

                    var key = JournalKey(row.Id);
                    // Entries are created for ready-to-cook rows too, so the deadline is fixed at
                    // the row's first sighting, before cooking starts.
                    if (!_journal.TryGetValue(key, out var state))
                    {
                        state = new IndicatorRowState();
                        _journal[key] = state;
                    }

                    state.KitchenId = row.KitchenId;
                    state.LastSeenUtc = nowUtc;

                    var returnedToWork = false;
                    // A row that was completed but no longer is has returned to work. Clearing its
                    // timestamps and deadline takes it out of the window, and the deadline is
                    // recomputed from current data below in the same cycle.
                    if (!completed && state.CompletedAt.HasValue)
                    {
                        returnedToWork = true;
                        LogInfo(string.Format("[KitchenIndicators] Row {0} returned to work (undo / return from assembly): ", row.Id) +
                                "excluded from on-time and average, re-accounted by the new status; the deadline is fixed anew.");
                        state.CompletedAt = null;
                        state.StartedAt = null;
                        state.DeadlineResolved = false;
                        state.DeadlineAt = null;
                        _dirtyJournalKeys.Add(key);
                    }

                    var deadlineOutcome = DeadlineOutcome.AlreadyFixed;
                    var predictedNormUsed = false;
                    // A deadline is computed only while none is fixed. No planned start or no norm
                    // leaves DeadlineResolved false, so it is retried every cycle. Example:
                    // planned start 12:05 and cooking time 10 min give 12:15. If the planned start
                    // later moves to 12:10, the deadline stays 12:15.
                    if (!state.DeadlineResolved)
                    {
                        var deadline = ResolveDeadline(row.EstimatedCookingBeginTime, row.RowCookingTime, row.Product, row.FallbackProduct, isPeakMode);
                        deadlineOutcome = deadline.Outcome;
                        predictedNormUsed = deadline.PredictedNormUsed;
                        // Nullable comparison; the entry is marked for saving only when the
                        // deadline actually changes.
                        if (state.DeadlineAt != deadline.DeadlineAt)
                        {
                            _dirtyJournalKeys.Add(key);
                        }

                        state.DeadlineAt = deadline.DeadlineAt;
                        state.DeadlineResolved = deadline.DeadlineAt.HasValue;
                    }

                    if (completed)
                    {
                        // Rewritten whenever the completion time differs, so a corrected timestamp
                        // of an already completed row reaches the journal and the storage.
                        if (completedAt.HasValue && state.CompletedAt != completedAt)
                        {
                            state.CompletedAt = completedAt;
                            _dirtyJournalKeys.Add(key);
                        }

                        if (startedAt.HasValue && state.StartedAt != startedAt)
                        {
                            state.StartedAt = startedAt;
                            _dirtyJournalKeys.Add(key);
                        }
                    }

                    // Unfinished rows with a deadline at or before now count as overdue, including
                    // rows still ready to cook, while InProgress counts only started rows.
                    // Example: deadline 12:15 and now 12:15 gives overdue.
                    var overdue = !completed && state.DeadlineAt.HasValue && state.DeadlineAt.Value <= nowUtc;

                    // A row is counted once in each scope that contains its kitchen.
                    foreach (var scopeKey in scopes)
                    {
                        var stats = counts.GetStats(scopeKey);
                        stats.Rows++;
                        if (returnedToWork)
                        {
                            stats.ReturnedToWork++;
                        }

                        if (deadlineOutcome == DeadlineOutcome.NoPlannedStart)
                        {
                            stats.NoPlannedStart++;
                        }
                        else if (deadlineOutcome == DeadlineOutcome.NoNorm)
                        {
                            stats.NoNorm++;
                        }

                        if (predictedNormUsed)
                        {
                            stats.PredictedNormUsed++;
                        }

                        if (completed)
                        {
                            stats.Completed++;
                        }
                        else if (started)
                        {
                            stats.Started++;
                            counts.IncrementInProgress(scopeKey);
                        }
                        else
                        {
                            stats.Ready++;
                        }

                        if (overdue)
                        {
                            counts.IncrementOverdue(scopeKey);
                        }
                    }
                }
            }

            return counts;
        }

        /// <summary>Записи журнала, завершённые внутри окна, — по одной на каждый набор кухонь записи.</summary>
        private IEnumerable<(IndicatorRowState Entry, string ScopeKey)> EnumerateWindowEntries(
            Dictionary<Guid, List<string>> kitchenToScopes,
            DateTime nowUtc)
        {
            // The window is inclusive at both ends, and completions later than nowUtc are left
            // out. At 12:30 a row completed at 12:15:00 counts, one completed at 12:14:59 does
            // not.
            var windowStart = nowUtc - Window;
            foreach (var entry in _journal.Values)
            {
                // Entries without completion, or whose kitchen is in no active scope, contribute
                // nothing.
                if (entry == null || !entry.CompletedAt.HasValue || !kitchenToScopes.TryGetValue(entry.KitchenId, out var scopes))
                {
                    continue;
                }

                var completedAt = entry.CompletedAt.Value;
                if (completedAt < windowStart || completedAt > nowUtc)
                {
                    continue;
                }

                foreach (var scopeKey in scopes)
                {
                    yield return (entry, scopeKey);
                }
            }
        }

        /// <summary>
        /// Rows without a deadline are left out of both numerator and denominator. A row is on time
        /// when it is completed at or before its deadline.
        /// </summary>
        private WindowCounts CountWindowOnTime(
            ICollection<string> scopeKeys,
            Dictionary<Guid, List<string>> kitchenToScopes,
            DateTime nowUtc)
        {
            var counts = new WindowCounts();
            foreach (var scopeKey in scopeKeys)
            {
                counts.Completed[scopeKey] = 0;
                counts.OnTime[scopeKey] = 0;
            }

            foreach (var (entry, scopeKey) in EnumerateWindowEntries(kitchenToScopes, nowUtc))
            {
                if (!entry.DeadlineAt.HasValue)
                {
                    continue;
                }

                counts.Completed[scopeKey] = counts.Completed.TryGetValue(scopeKey, out var completed) ? completed + 1 : 1;
                if (entry.CompletedAt.Value <= entry.DeadlineAt.Value)
                {
                    counts.OnTime[scopeKey] = counts.OnTime.TryGetValue(scopeKey, out var onTime) ? onTime + 1 : 1;
                }
            }

            return counts;
        }

        /// <summary>
        /// The average measures StartedAt to CompletedAt and does not need a deadline, so it can
        /// include rows that on-time skips. Example: 12:00:00 to 12:04:30 and 12:01:00 to 12:03:00
        /// give (270 + 120) / 2 = 195 s, shown as "03:15".
        /// </summary>
        private WindowCounts CountWindowAverage(
            ICollection<string> scopeKeys,
            Dictionary<Guid, List<string>> kitchenToScopes,
            DateTime nowUtc)
        {
            var counts = new WindowCounts();
            var totalSeconds = new Dictionary<string, double>(StringComparer.Ordinal);
            var measured = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var (entry, scopeKey) in EnumerateWindowEntries(kitchenToScopes, nowUtc))
            {
                // StartedAt is null when processing did not start, started no earlier than
                // completion, or equals the planned start; such rows are not measured.
                if (!entry.StartedAt.HasValue)
                {
                    continue;
                }

                var completedAt = entry.CompletedAt.Value;
                // Negative durations are skipped so they cannot lower the average.
                if (completedAt < entry.StartedAt.Value)
                {
                    continue;
                }

                totalSeconds[scopeKey] = (totalSeconds.TryGetValue(scopeKey, out var sum) ? sum : 0d) + (completedAt - entry.StartedAt.Value).TotalSeconds;
                measured[scopeKey] = measured.TryGetValue(scopeKey, out var count) ? count + 1 : 1;
            }

            foreach (var total in totalSeconds)
            {
                if (measured.TryGetValue(total.Key, out var count) && count > 0)
                {
                    counts.AverageSeconds[total.Key] = total.Value / count;
                }
            }

            return counts;
        }

        /// <summary>Удаляет из журнала записи неактивных кухонь и записи старше глубины хранения.</summary>
        private void PurgeJournal(DateTime nowUtc, ICollection<Guid> activeKitchens)
        {
            // An entry of an inactive kitchen goes at once. A completed entry ages by completion
            // time. An entry with only a start goes when both its start and its last sighting are
            // older than retention. Any other entry ages by last sighting. Example at 14:00 with 2
            // h retention: completed at 11:59 goes, unfinished and last seen at 12:30 stays.
            var cutoff = nowUtc - JournalRetention;
            var expiredKeys = _journal
                .Where(kvp =>
                {
                    var state = kvp.Value;
                    if (state == null || state.KitchenId == Guid.Empty || !activeKitchens.Contains(state.KitchenId))
                    {
                        return true;
                    }

                    if (state.CompletedAt.HasValue)
                    {
                        return state.CompletedAt.Value < cutoff;
                    }

                    if (state.StartedAt.HasValue)
                    {
                        return state.StartedAt.Value < cutoff && state.LastSeenUtc < cutoff;
                    }

                    return state.LastSeenUtc < cutoff;
                })
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in expiredKeys)
            {
                _journal.Remove(key);
                // Queued so the next PersistJournal deletes the key from storage as well.
                _journalKeysToDelete.Add(key);
            }
        }

        private static string JournalKey(Guid rowId)
        {
            return rowId.ToString("N");
        }

        /// <summary>
        /// Returns true only when an entry existed, which is what CycleStats.RemovedFromWindow
        /// counts.
        /// </summary>
        private bool RemoveJournalEntries(Guid rowId)
        {
            var key = JournalKey(rowId);
            if (!_journal.Remove(key))
            {
                return false;
            }

            _journalKeysToDelete.Add(key);
            return true;
        }

        /// <summary>Поднимает журнал из хранилища после рестарта плагина; устаревшие записи ставятся на удаление.</summary>
        private void RestoreJournal(DateTime nowUtc)
        {
            // Without a store there is nothing to load, so the flag is set and restore is never
            // tried again.
            if (_journalStore == null)
            {
                _journalRestored = true;
                return;
            }

            IReadOnlyList<KitchenIndicatorRowRecord> records;
            try
            {
                // On failure the flag stays false and the next cycle tries again. The warning is
                // written once.
                if (!_journalStore.TryLoadAll(out records))
                {
                    LogJournalStoreFailure("failed to load the journal from storage");
                    return;
                }
            }
            catch (Exception ex)
            {
                LogJournalStoreFailure(ex.Message);
                return;
            }

            _journalRestored = true;

            var cutoff = nowUtc - JournalRetention;
            var restored = 0;
            var stale = 0;
            var legacy = 0;

            if (records != null)
            {
                foreach (var record in records)
                {
                    if (record == null || string.IsNullOrEmpty(record.Key))
                    {
                        continue;
                    }

                    // A record with no last sighting compares as MinValue and is therefore stale.
                    // Stale records and records with no kitchen are not loaded; they are queued
                    // for deletion by the next PersistJournal.
                    if ((record.LastSeenUtc ?? DateTime.MinValue) < cutoff)
                    {
                        _journalKeysToDelete.Add(record.Key);
                        stale++;
                    }
                    else if (record.KitchenId == Guid.Empty)
                    {
                        _journalKeysToDelete.Add(record.Key);
                        legacy++;
                    }
                    else
                    {
                        // Restored entries keep DeadlineResolved, so deadlines fixed before the
                        // restart stay fixed. A record overwrites any in-memory entry with the
                        // same key.
                        _journal[record.Key] = new IndicatorRowState
                        {
                            KitchenId = record.KitchenId,
                            StartedAt = record.StartedAt,
                            CompletedAt = record.CompletedAt,
                            DeadlineAt = record.DeadlineAt,
                            DeadlineResolved = record.DeadlineResolved,
                            LastSeenUtc = record.LastSeenUtc ?? nowUtc
                        };
                        restored++;
                    }
                }
            }

            LogInfo(string.Format("[KitchenIndicators] Journal restored after plugin restart: {0} row(s) from storage ", restored) +
                    string.Format("(window={0}min, retention={1}h", Window.TotalMinutes, JournalRetention.TotalHours) +
                    (stale > 0 ? string.Format(", {0} stale row(s) dropped", stale) : string.Empty) +
                    (legacy > 0 ? string.Format(", {0} row(s) of the pre-release format dropped", legacy) : string.Empty) +
                    ").");
        }

        /// <summary>
        /// Удаляет устаревшие записи из хранилища, пока расчёт остановлен (нет ни одного набора кухонь). Не чаще раза
        /// в интервал сброса журнала.
        /// </summary>
        private void PruneExpiredJournalStorage(DateTime nowUtc)
        {
            // Takes the lock itself because it is called outside the main lock. It runs at most
            // once per flush interval.
            if (_journalStore == null)
            {
                return;
            }

            lock (_sync)
            {
                if (nowUtc - _lastStoragePruneUtc < JournalPersistInterval)
                {
                    return;
                }

                // The time is recorded before the attempt, so a failing prune is retried only
                // after another interval.
                _lastStoragePruneUtc = nowUtc;
                try
                {
                    if (_journalStore.TryDeleteOlderThan(nowUtc - JournalRetention, out var removed) && removed > 0)
                    {
                        LogInfo("[KitchenIndicators] Journal storage pruned while calculation is stopped: " +
                                string.Format("{0} expired row(s) removed.", removed));
                    }
                }
                catch (Exception ex)
                {
                    LogWarn("[KitchenIndicators] Journal storage prune failed: " + ex.Message + ". Expired rows stay in storage until the next attempt.");
                }
            }
        }

        /// <summary>
        /// Сбрасывает журнал в хранилище. Полный сброс выполняется при первом вызове и далее не чаще раза в интервал
        /// сброса: в хранилище пишется весь журнал в пределах глубины хранения, затем удаляются устаревшие записи.
        /// Между полными сбросами пишутся только изменившиеся строки и удалённые ключи.
        /// </summary>
        private void PersistJournal(DateTime nowUtc)
        {
            // Without a store the queues are cleared every cycle so they do not grow.
            if (_journalStore == null)
            {
                _dirtyJournalKeys.Clear();
                _journalKeysToDelete.Clear();
                return;
            }

            // A full save happens on the first call and then whenever the interval has elapsed.
            // With a 5 min interval and a full save at 12:00, cycles write only changes until the
            // first cycle at or after 12:05.
            var fullSave = _lastFullSaveUtc == DateTime.MinValue || nowUtc - _lastFullSaveUtc >= JournalPersistInterval;
            if (_dirtyJournalKeys.Count == 0 && _journalKeysToDelete.Count == 0 && !fullSave)
            {
                return;
            }

            // Сброс считается успешным, только если хранилище подтвердило каждую операцию; неподтверждённые ключи
            // остаются в очередях до следующего сброса.
            var flushSucceeded = true;
            try
            {
                if (_journalKeysToDelete.Count > 0)
                {
                    // Deletes run before saves. A key that was removed and then created again in
                    // the journal therefore ends up stored with its new state instead of deleted.
                    if (_journalStore.Delete(_journalKeysToDelete.ToList()))
                    {
                        _journalKeysToDelete.Clear();
                    }
                    else
                    {
                        flushSucceeded = false;
                    }
                }

                if (fullSave)
                {
                    // Set before writing, so a failed full save is not repeated before the next
                    // interval. In between, its dirty keys are still written incrementally.
                    _lastFullSaveUtc = nowUtc;

                    var cutoff = nowUtc - JournalRetention;
                    // Only entries seen within retention are written. Older entries stay in memory
                    // until PurgeJournal removes them.
                    var records = _journal
                        .Where(kvp => kvp.Value != null && kvp.Value.LastSeenUtc >= cutoff)
                        .Select(kvp => ToJournalRecord(kvp.Key, kvp.Value))
                        .ToList();
                    if (_journalStore.SaveAll(records))
                    {
                        _dirtyJournalKeys.Clear();
                    }
                    else
                    {
                        flushSucceeded = false;
                    }

                    // After the save, storage rows older than retention are removed. A failure
                    // here also counts as an unsuccessful flush.
                    if (_journalStore.TryDeleteOlderThan(cutoff, out var deletedFromStorage))
                    {
                        _lastStoragePruneUtc = nowUtc;
                        if (deletedFromStorage > 0)
                        {
                            LogInfo($"[KitchenIndicators] Journal storage pruned: {deletedFromStorage} stale row(s) removed.");
                        }
                    }
                    else
                    {
                        flushSucceeded = false;
                    }
                }
                else if (_dirtyJournalKeys.Count > 0)
                {
                    // Dirty keys whose entry is gone are skipped; their removal from storage is
                    // handled by the delete queue.
                    var records = _dirtyJournalKeys
                        .Select(key => _journal.TryGetValue(key, out var state) ? ToJournalRecord(key, state) : null)
                        .Where(record => record != null)
                        .ToList();
                    if (_journalStore.SaveAll(records))
                    {
                        _dirtyJournalKeys.Clear();
                    }
                    else
                    {
                        flushSucceeded = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Сбой хранилища не должен рушить цикл расчёта: ключи остаются в очередях и сбросятся позже.
                flushSucceeded = false;
                LogJournalStoreFailure(ex.Message);
            }

            // An unsuccessful flush keeps the failure warning, logged once. The next fully
            // successful flush logs recovery.
            if (!flushSucceeded)
            {
                LogJournalStoreFailure("storage did not confirm the last operation");
                return;
            }

            if (_journalStoreFailedLogged)
            {
                _journalStoreFailedLogged = false;
                LogInfo("[KitchenIndicators] Journal storage works again - indicators survive plugin restarts.");
            }
        }

        /// <summary>
        /// Журнал не сбросился в хранилище: индикаторы работают (журнал есть в памяти), но после рестарта плагина данные
        /// могут пропасть. Сообщение выводится один раз до восстановления.
        /// </summary>
        private void LogJournalStoreFailure(string reason)
        {
            // Logged once until PersistJournal sees a fully successful flush.
            if (_journalStoreFailedLogged)
            {
                return;
            }

            _journalStoreFailedLogged = true;
            LogWarn("[KitchenIndicators] Journal persistence failed: " + reason +
                    ". Indicators keep working, but they may not survive a plugin restart. The message is logged once until storage recovers.");
        }

        /// <summary>
        /// Copies every field one to one. RestoreJournal reads the same fields back.
        /// </summary>
        private static KitchenIndicatorRowRecord ToJournalRecord(string key, IndicatorRowState state)
        {
            return new KitchenIndicatorRowRecord
            {
                Key = key,
                KitchenId = state.KitchenId,
                StartedAt = state.StartedAt,
                CompletedAt = state.CompletedAt,
                DeadlineAt = state.DeadlineAt,
                DeadlineResolved = state.DeadlineResolved,
                LastSeenUtc = state.LastSeenUtc
            };
        }

        /// <summary>
        /// Lazy: each non-null item yields its own row, followed by its separate modifiers as rows
        /// of their own. Modifiers that are not separate are ignored. Exceptions raised while
        /// building rows surface inside the CountCurrentRows loop.
        /// </summary>
        private static IEnumerable<RowView> EnumerateRows(IKitchenOrder order, bool packedStatusOnCookingEnabled)
        {
            foreach (var item in order.Items)
            {
                if (item == null)
                {
                    continue;
                }

                yield return RowView.FromItem(item, packedStatusOnCookingEnabled);

                var modifiers = GetSeparateCandidateModifiers(item);
                if (modifiers == null)
                {
                    continue;
                }

                foreach (var modifier in modifiers)
                {
                    if (modifier != null && modifier.IsSeparate)
                    {
                        yield return RowView.FromModifier(modifier, packedStatusOnCookingEnabled);
                    }
                }
            }
        }

        private static IReadOnlyList<IKitchenOrderModifierItem> GetSeparateCandidateModifiers(IKitchenOrderCookingItem item)
        {
            switch (item)
            {
                case IKitchenOrderProductItem product:
                    return product.Modifiers;
                case IKitchenOrderCompoundItem compound:
                    // For a compound item, common, primary-component and secondary-component
                    // modifiers are joined, and null lists count as empty.
                    return (compound.CommonModifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>())
                        .Concat(compound.PrimaryComponent?.Modifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>())
                        .Concat(compound.SecondaryComponent?.Modifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>())
                        .ToList();
                default:
                    return null;
            }
        }

        /// <summary>Строка взята в работу.</summary>
        private static bool IsStarted(KDSItemKitchenStatus kdsStatus)
        {
            // Relies on the enum order: every status from Processing1 up to Packed counts as started.
            return kdsStatus >= KDSItemKitchenStatus.Processing1 && kdsStatus <= KDSItemKitchenStatus.Packed;
        }

        /// <summary>Строка завершена: Processed, Packed или Served.</summary>
        private static bool IsCompleted(KDSItemKitchenStatus kdsStatus)
        {
            // Only these three statuses count as completed; any other status is treated as not
            // completed.
            return kdsStatus == KDSItemKitchenStatus.Processed
                || kdsStatus == KDSItemKitchenStatus.Packed
                || kdsStatus == KDSItemKitchenStatus.Served;
        }

        /// <summary>
        /// Момент готовности строки: при включённом статусе упаковки — начало 4-го этапа обработки, иначе — время
        /// завершения обработки.
        /// </summary>
        private static DateTime? ResolveCompletedAt(RowView row, bool packedStatusOnCookingEnabled)
        {
            // With packed status on cooking, the start of processing stage 4 is taken as the ready
            // moment. Otherwise the processing completion time is used.
            if (!packedStatusOnCookingEnabled)
            {
                return row.ProcessingCompleteTime;
            }

            return row.Processing4BeginTime;
        }

        /// <summary>
        /// Фактическое начало готовки — начало 1-го этапа обработки. Не считается, если оно не раньше готовности или
        /// совпадает с плановым началом.
        /// </summary>
        private static DateTime? ResolveActualStart(RowView row, DateTime? completedAt)
        {
            // Example: planned start 12:00 and stage 1 at 12:00 give null, so the start is not
            // measured. Stage 1 at 12:02 with completion at 12:10 gives 12:02, an 8 min duration.
            var processing1 = row.Processing1BeginTime;
            if (!processing1.HasValue)
            {
                return null;
            }

            if (completedAt.HasValue && processing1.Value >= completedAt.Value)
            {
                return null;
            }

            if (row.EstimatedCookingBeginTime.HasValue
                && processing1.Value == row.EstimatedCookingBeginTime.Value)
            {
                return null;
            }

            return processing1;
        }

        /// <summary>
        /// Дедлайн строки: плановое начало + норма. Норма берётся из времени приготовления строки, а если его нет —
        /// из плановой нормы продукта.
        /// </summary>
        private DeadlineResolution ResolveDeadline(
            DateTime? plannedStart,
            TimeSpan? rowCookingTime,
            IProduct product,
            IProduct fallbackProduct,
            bool isPeakMode)
        {
            // Example: planned start 12:00, row cooking time zero, provider norm 7 min: the
            // deadline is 12:07 and PredictedNormUsed is true.
            if (!plannedStart.HasValue)
            {
                return new DeadlineResolution(null, DeadlineOutcome.NoPlannedStart, false);
            }

            // A zero or negative cooking time counts as absent, so the provider norm is tried
            // instead.
            var norm = rowCookingTime.HasValue && rowCookingTime.Value > TimeSpan.Zero
                ? rowCookingTime
                : null;

            var predictedNorm = norm == null ? PredictNorm(product, fallbackProduct, isPeakMode) : null;
            var effectiveNorm = norm ?? predictedNorm;
            if (!effectiveNorm.HasValue)
            {
                return new DeadlineResolution(null, DeadlineOutcome.NoNorm, false);
            }

            return new DeadlineResolution(plannedStart.Value + effectiveNorm.Value, DeadlineOutcome.Resolved, predictedNorm != null);
        }

        /// <summary>Плановая норма для строки без времени приготовления: сначала по продукту, затем по запасному продукту.</summary>
        private TimeSpan? PredictNorm(IProduct product, IProduct fallbackProduct, bool isPeakMode)
        {
            // The fallback product is asked only when the primary product gives no positive norm.
            return TryGetProviderNorm(product, isPeakMode) ?? TryGetProviderNorm(fallbackProduct, isPeakMode);
        }

        private TimeSpan? TryGetProviderNorm(IProduct product, bool isPeakMode)
        {
            if (product == null)
            {
                return null;
            }

            try
            {
                // Non-positive norms count as none. A failing lookup logs a warning every time it
                // occurs and returns null, which ends as NoNorm.
                var norm = _cookingTimeProvider.TryGetPlannedNorm(product, isPeakMode);
                return norm.HasValue && norm.Value > TimeSpan.Zero ? norm : null;
            }
            catch (Exception ex)
            {
                // Сбой поиска нормы не рушит расчёт: дедлайн строки считается неопределённым.
                LogWarn($"[KitchenIndicators] Planned norm lookup failed: {ex.Message}. Deadline is treated as undefined.");
                return null;
            }
        }

        // Длительность в формате мм:сс, от часа — чч:мм:сс.
        private static string FormatDuration(double totalSeconds)
        {
            // Seconds are rounded first: 59.6 becomes 60, shown as "01:00", and 3725 is shown as
            // "01:02:05".
            var span = TimeSpan.FromSeconds(Math.Round(totalSeconds, MidpointRounding.AwayFromZero));
            return span.TotalHours >= 1 ? span.ToString(@"hh\:mm\:ss") : span.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Приводит время к UTC; время без Kind считается локальным. Пустые и граничные значения дают null.
        /// </summary>
        private static DateTime? NormalizeTime(DateTime? time)
        {
            if (!time.HasValue)
            {
                return null;
            }

            var value = time.Value;
            // default is equal to DateTime.MinValue; both boundary values become null, so they
            // never produce a timestamp or a deadline.
            if (value == default || value == DateTime.MinValue || value == DateTime.MaxValue)
            {
                return null;
            }

            // UTC is kept as is, Unspecified is treated as local time and converted, and Local is
            // converted.
            return value.Kind == DateTimeKind.Utc
                ? value
                : value.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime()
                    : value.ToUniversalTime();
        }

        /// <summary>
        /// Log errors are swallowed, so a logging failure cannot break the calculation cycle.
        /// </summary>
        private static void LogInfo(string message)
        {
            try
            {
                PluginContext.Log.Info(message);
            }
            catch
            {
            }
        }

        private static void LogWarn(string message)
        {
            try
            {
                PluginContext.Log.Warn(message);
            }
            catch
            {
            }
        }

        private static void LogError(string message)
        {
            try
            {
                PluginContext.Log.Error(message);
            }
            catch
            {
            }
        }
    }
}
