using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Models.Balancing;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services.Balancing
{
    /// <summary>
    /// Лицензируемая функция балансировки заказов KDS.
    /// Для каждого блюда и каждого подходящего типа очереди определяет одну наименее загруженную очередь,
    /// что исключает дубли одного блюда на нескольких очередях одного типа.
    /// Результат хранится в ConcurrentDictionary и сохраняется в SQLite.
    /// </summary>
    public class OrderBalancerService
    {
        // ModuleId для лицензирования балансировки WebKDS.
        private const int BalancerModuleId = 21101601;

        // Кэш BalanceData перестраивается только при изменении настроек (UpdateSettings)
        private volatile BalanceData _balanceData;
        private readonly KdsSqliteStorage _sqliteStorage;

        // --- Лицензия (кэш) ---
        // Кэш на 5 минут: баланс проверяется на каждом вызове ProcessOrder,
        // а лицензия меняется редко. UpdateSettings сбрасывает кэш через InvalidateLicenseCache().
        private volatile bool _licenseEnabled;
        private volatile bool _licenseEverChecked;
        private DateTime _lastLicenseCheck = DateTime.MinValue;
        private readonly object _licenseLock = new object();
        private static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromMinutes(5);

        // Результаты балансировки: OrderId -> OrderBalanceResult.
        private readonly ConcurrentDictionary<Guid, OrderBalanceResult> _orderResults;

        // Коды очередей для исключения (HashSet с Ordinal-сравнением).
        // Балансировщик выбирает наименее загруженную очередь только среди кандидатов,
        // которые не входят в excludedQueueCodes.
        // Volatile — ссылка на HashSet<string>, заменяется целиком при SetExcludedQueueCodes.
        private volatile HashSet<string> _excludedQueueCodes = new HashSet<string>(StringComparer.Ordinal);

        public OrderBalancerService(KdsSqliteStorage sqliteStorage)
        {
            _sqliteStorage = sqliteStorage ?? throw new ArgumentNullException(nameof(sqliteStorage));
            _balanceData = new BalanceData();
            _orderResults = new ConcurrentDictionary<Guid, OrderBalanceResult>();
        }

        /// <summary>
        /// Проверяет лицензию. При ошибке — отключает балансировку.
        /// Кэшируется на 5 минут.
        /// </summary>
        public bool IsEnabled => CheckLicense();

        /// <summary>
        /// Восстанавливает assignments из SQLite при старте плагина.
        /// </summary>
        public void RestoreFromSqlite()
        {
            try
            {
                var grouped = _sqliteStorage.LoadAllAssignmentsGrouped();
                int totalOrders = 0;
                int totalAssignments = 0;

                foreach (var kvp in grouped)
                {
                    var orderResult = new OrderBalanceResult
                    {
                        KitchenOrderId = kvp.Key,
                        Assignments = kvp.Value
                    };
                    // Indexer assignment overwrites any entry ProcessOrder may already have
                    // created for the same order if orders arrive before restore finishes.
                    _orderResults[kvp.Key] = orderResult;
                    totalOrders++;
                    totalAssignments += kvp.Value.Count;
                }

                PluginContext.Log.Info($"[Balancer] Restored {totalOrders} orders with {totalAssignments} assignments from SQLite");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[Balancer] RestoreFromSqlite failed: {ex}");
            }
        }

        public void UpdateSettings(KdsSettingsData settings)
        {
            _balanceData = BalanceData.Create(settings);
            InvalidateLicenseCache();
            PluginContext.Log.Info("[Balancer] BalanceData updated from settings");
        }

        /// <summary>
        /// Устанавливает набор кодов очередей, которые НЕ должны участвовать в балансировке.
        /// Балансировщик исключает их из списка кандидатов: из всех допустимых для пункта очередей
        /// использует только те, что не входят в этот набор. Если все кандидаты исключены —
        /// для такого пункта очередь не назначается.
        /// </summary>
        /// <param name="codes">Список кодов очередей для исключения (null = исключения нет)</param>
        public void SetExcludedQueueCodes(HashSet<string> codes)
        {
            // The set is replaced as a whole, never mutated. BalanceItems reads the reference once
            // per queue type, so each filtering uses one consistent set.
            _excludedQueueCodes = codes ?? new HashSet<string>(StringComparer.Ordinal);
            PluginContext.Log.Info($"[Balancer] Excluded queue codes updated: [{string.Join(", ", _excludedQueueCodes)}]");
        }

        /// <summary>
        /// Обрабатывает заказ: определяет очереди для каждого блюда,
        /// выбирая наименее загруженную очередь из назначенных.
        /// </summary>
        /// <param name="kitchenOrderId">ID кухонного заказа</param>
        /// <param name="items">Позиции для балансировки</param>
        /// <param name="packedStatusOnCookingEnabled">Настройка PackedStatusOnCookingEnabled кухонного экрана,
        /// передаётся вызывающим кодом.</param>
        public void ProcessOrder(Guid kitchenOrderId, IReadOnlyList<IKitchenOrderCookingItem> items, bool packedStatusOnCookingEnabled = false)
        {
            if (!IsEnabled)
                return;
            if (items == null || items.Count == 0)
                return;

            // The settings snapshot is read once into a local so a concurrent UpdateSettings
            // cannot swap BalanceData partway through this order; every item of one call is
            // balanced against the same configuration.
            var balanceData = _balanceData;
            if (balanceData == null)
                return;

            try
            {
                bool changed = false;

                // Repeat calls for the same order only add assignments for unseen items. Existing
                // ones keep their queue and have their status flags refreshed.
                if (_orderResults.TryGetValue(kitchenOrderId, out var existing))
                {
                    // Заказ уже был обработан — обновить существующие assignments + добавить новые позиции
                    changed = UpdateExistingAssignments(existing, items, balanceData, packedStatusOnCookingEnabled);
                    // New items are computed after the existing assignments are refreshed. Items
                    // already assigned are never re-balanced onto another queue, even if loads
                    // have changed since.
                    var newItems = existing.GetNewItems(items);

                    if (newItems.Count > 0)
                    {
                        // Новые позиции — выбрать наименее загруженную очередь
                        var newAssignments = BalanceItems(newItems, balanceData, packedStatusOnCookingEnabled);
                        if (newAssignments.Count > 0)
                        {
                            existing.Assignments = existing.Assignments.Concat(newAssignments).ToList();
                            changed = true;
                            LogAssignments(kitchenOrderId, newAssignments, "New items balanced (rebalance)");
                        }
                    }
                }
                else
                {
                    // Первый проход — назначить очереди всем позициям
                    var assignments = BalanceItems(items, balanceData, packedStatusOnCookingEnabled);
                    var result = new OrderBalanceResult
                    {
                        KitchenOrderId = kitchenOrderId,
                        Assignments = assignments
                    };
                    // The result is stored even when no assignment was made, so the next call
                    // takes the update path and balances only items that are new by then.
                    _orderResults[kitchenOrderId] = result;
                    existing = result;
                    changed = assignments.Count > 0;

                    if (assignments.Count > 0)
                        LogAssignments(kitchenOrderId, assignments, "First balance");
                }

                if (changed)
                {
                    LogQueueLoads(kitchenOrderId);
                }

                if (changed)
                {
                    // Обновить finishedAt если все assignments завершены
                    UpdateFinishedAt(existing);

                    // Персистим в SQLite
                    try
                    {
                        // A copy of the list is persisted, so the storage call does not enumerate
                        // the live list while another pass may append to it. A persistence failure
                        // is logged only; memory remains the source for balancing until restart.
                        _sqliteStorage.UpsertAssignments(kitchenOrderId, existing.Assignments.ToList());
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"[Balancer] SQLite upsert failed for order {kitchenOrderId}: {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[Balancer] ProcessOrder failed for order {kitchenOrderId}: {ex}");
            }
        }

        /// <summary>
        /// Обновляет IsFinished/IsActive assignments для существующих позиций заказа
        /// на основе актуальных статусов из items.
        /// </summary>
        private bool UpdateExistingAssignments(OrderBalanceResult result, IReadOnlyList<IKitchenOrderCookingItem> items, BalanceData balanceData, bool packedStatusOnCookingEnabled)
        {
            bool changed = false;
            // ToDictionary throws on duplicate item Ids; the outer catch in ProcessOrder then logs
            // and skips this pass.
            var itemsDict = items.ToDictionary(i => i.Id);

            foreach (var assignment in result.Assignments)
            {
                // Получить queue statuses для проверки finished/active
                int startStatus = 1;
                int endStatus = 7;
                if (balanceData.QueuesByCode.TryGetValue(assignment.QueueCode, out var queueInfo))
                {
                    startStatus = queueInfo.BalancingStartStatus;
                    endStatus = queueInfo.BalancingEndStatus;
                }

                if (itemsDict.TryGetValue(assignment.ItemId, out var item))
                {
                    var (newIsActive, newIsFinished) = BalancerFinishedStatuses.Evaluate(item, packedStatusOnCookingEnabled, startStatus, endStatus);

                    if (newIsFinished != assignment.IsFinished || newIsActive != assignment.IsActive)
                    {
                        PluginContext.Log.Info(
                            $"[Balancer] Order {result.KitchenOrderId}: item {assignment.ItemId} " +
                            $"on queue {(string.IsNullOrEmpty(assignment.QueueName) ? assignment.QueueCode : assignment.QueueName)} " +
                            $"status changed: IsFinished {assignment.IsFinished} -> {newIsFinished}, " +
                            $"IsActive {assignment.IsActive} -> {newIsActive}");

                        assignment.IsFinished = newIsFinished;
                        assignment.IsActive = newIsActive;
                        changed = true;
                    }
                }
                else
                {
                    // Item не найден в API — считаем finished для корректного подсчёта нагрузки
                    if (!assignment.IsFinished)
                    {
                        PluginContext.Log.Info(
                            $"[Balancer] Order {result.KitchenOrderId}: item {assignment.ItemId} not found in API, " +
                            $"marking finished on queue {(string.IsNullOrEmpty(assignment.QueueName) ? assignment.QueueCode : assignment.QueueName)} (queue load decremented)");
                        assignment.IsFinished = true;
                        assignment.IsActive = false;
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Назначает очереди для позиций: для каждой позиции перебираются типы очередей,
        /// применимые к её станции, и для каждого типа выбирается одна наименее загруженная
        /// кандидат-очередь (исключая excludedQueueCodes).
        /// packedStatusOnCookingEnabled — настройка прокидывается в BalancerFinishedStatuses.Evaluate.
        /// </summary>
        private List<BalanceAssignment> BalanceItems(IReadOnlyList<IKitchenOrderCookingItem> items, BalanceData balanceData, bool packedStatusOnCookingEnabled)
        {
            var assignments = new List<BalanceAssignment>();

            foreach (var item in items)
            {
                // Станция позиции — уже на объекте item, отдельный запрос не нужен
                var kitchenId = item.Kitchen?.Id.ToString() ?? "";

                // Типы очередей, применимые к станции позиции
                var queueTypeIds = balanceData.GetApplicableQueueTypeIds(kitchenId);

                foreach (var queueTypeId in queueTypeIds)
                {
                    // Кандидат-очереди этого типа очереди для станции позиции
                    var candidates = balanceData.GetCandidateQueues(queueTypeId, kitchenId);
                    // A local copy of the reference keeps the Where lambda bound to one set even
                    // if SetExcludedQueueCodes replaces it while filtering runs.
                    var excluded = _excludedQueueCodes;
                    if (excluded.Count > 0)
                    {
                        candidates = candidates.Where(c => !excluded.Contains(c.Code)).ToList();
                    }
                    if (candidates.Count == 0)
                    {
                        // Все кандидат-очереди этого типа исключены или их нет —
                        // для этого типа очередь не назначается.
                        continue;
                    }

                    // Наименее загруженная очередь среди кандидатов — строго одна на тип очереди,
                    // чтобы позиция не дублировалась на нескольких очередях одного типа.
                    var leastLoadedQueue = GetMinimumLoadedQueue(candidates);
                    if (leastLoadedQueue == null)
                    {
                        continue;
                    }

                    var (isActive, isFinished) = BalancerFinishedStatuses.Evaluate(
                        item,
                        packedStatusOnCookingEnabled,
                        leastLoadedQueue.BalancingStartStatus,
                        leastLoadedQueue.BalancingEndStatus);

                    PluginContext.Log.Info(
                        $"[Balancer] Item {item.Id}: queueType={queueTypeId}, " +
                        $"candidates=[{string.Join(", ", candidates.Select(c => c.DisplayName))}], " +
                        $"selected queue={leastLoadedQueue.DisplayName}");

                    assignments.Add(new BalanceAssignment
                    {
                        ItemId = item.Id,
                        CookingPlaceId = item.Kitchen?.Id ?? Guid.Empty,
                        QueueTypeId = queueTypeId,
                        QueueCode = leastLoadedQueue.Code,
                        QueueName = leastLoadedQueue.Name,
                        QueueId = leastLoadedQueue.Id,
                        IsFinished = isFinished,
                        IsActive = isActive
                    });
                }
            }

            return assignments;
        }

        /// <returns>Наименее загруженная доступная очередь. При ничьей (равная нагрузка)
        /// выбирается очередь с минимальным Code — получается детерминированный порядок,
        /// независимый от порядка в списке кандидатов.</returns>
        private QueueInfo GetMinimumLoadedQueue(List<QueueInfo> candidates)
        {
            if (candidates.Count == 0)
                return null;
            if (candidates.Count == 1)
                return candidates[0];

            // Получить актуальную нагрузку по всем очередям-кандидатам
            var queueCodes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in candidates)
            {
                queueCodes.Add(c.Code);
            }

            var loads = ComputeQueueLoads(queueCodes);

            // Выбрать очередь с минимальной нагрузкой
            QueueInfo best = null;
            int bestLoad = int.MaxValue;
            foreach (var c in candidates)
            {
                // A candidate absent from the load map keeps the default 0 from TryGetValue, so it
                // counts as idle and wins over any busier queue.
                loads.TryGetValue(c.Code, out int load);
                if (load < bestLoad)
                {
                    bestLoad = load;
                    best = c;
                }
                else if (load == bestLoad && best != null
                         && string.CompareOrdinal(c.Code, best.Code) < 0)
                {
                    // Детерминированный tie-break: при равной нагрузке выбираем кандидата
                    // с минимальным Code — одно и то же состояние очередей всегда даёт
                    // один и тот же выбор.
                    bestLoad = load;
                    best = c;
                }
            }

            return best;
        }

        /// <summary>
        /// Получает очереди, назначенные позиции.
        /// Возвращает null если заказ не зарегистрирован.
        /// </summary>
        public HashSet<string> GetAssignedQueueCodes(Guid kitchenOrderId, Guid itemId)
        {
            if (!_orderResults.TryGetValue(kitchenOrderId, out var result))
                return null;

            return result.GetQueueCodes(itemId);
        }

        /// <summary>
        /// Очищает результат балансировки заказа в памяти и в SQLite.
        /// </summary>
        public void ClearOrder(Guid kitchenOrderId)
        {
            if (_orderResults.TryRemove(kitchenOrderId, out var removed))
            {
                // Логируем какие очереди освобождаются — влияет на нагрузку для других заказов
                var releasedQueues = removed.Assignments
                    .Where(a => a.IsActive)
                    .Select(a => string.IsNullOrEmpty(a.QueueName) ? a.QueueCode : a.QueueName)
                    .Distinct();

                PluginContext.Log.Info(
                    $"[Balancer] ClearOrder {kitchenOrderId}: removed {removed.Assignments.Count} assignments. " +
                    $"Active queues released: [{string.Join(", ", releasedQueues)}]");
            }
            try
            {
                // The storage delete runs even when the order was not in memory, so rows left over
                // from a previous run are removed as well.
                _sqliteStorage.DeleteAssignments(kitchenOrderId);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[Balancer] SQLite delete failed for order {kitchenOrderId}: {ex}");
            }
        }

        /// <summary>
        /// Удаляет assignments для заказов, которых больше нет в активном списке.
        /// </summary>
        public void ClearRemovedOrders(HashSet<Guid> activeOrderIds)
        {
            if (activeOrderIds == null)
                return;

            var toRemove = new List<Guid>();
            // Keys are collected first and removed afterwards; ClearOrder also logs and hits
            // SQLite per order.
            foreach (var key in _orderResults.Keys)
            {
                if (!activeOrderIds.Contains(key))
                    toRemove.Add(key);
            }

            foreach (var orderId in toRemove)
                ClearOrder(orderId);
        }

        /// <summary>
        /// Находит ID заказов, которые живут дольше maxLifetime, либо полностью завершены
        /// (FinishedAt != null) и хранятся дольше finishedRetention.
        /// </summary>
        public List<Guid> GetExpiredOrderIds(TimeSpan maxLifetime, TimeSpan finishedRetention)
        {
            var result = new List<Guid>();
            var now = DateTime.UtcNow;
            foreach (var kvp in _orderResults)
            {
                var order = kvp.Value;
                // Max lifetime applies regardless of progress. The finished branch also requires
                // at least one assignment and all of them finished, so an order with no
                // assignments expires only by lifetime.
                if (now - order.CreatedAt >= maxLifetime)
                {
                    result.Add(kvp.Key);
                }
                else if (order.FinishedAt.HasValue
                    && order.Assignments.Count > 0
                    && order.Assignments.All(a => a.IsFinished)
                    && now - order.FinishedAt.Value >= finishedRetention)
                {
                    result.Add(kvp.Key);
                }
            }
            return result;
        }

        // ==================== Private helpers ====================

        private bool CheckLicense()
        {
            var now = DateTime.UtcNow;
            // Fast path without the lock. The check is repeated inside the lock so that concurrent
            // callers after expiry trigger only one licensing call.
            if (_licenseEverChecked && (now - _lastLicenseCheck) < LicenseCheckInterval)
                return _licenseEnabled;

            lock (_licenseLock)
            {
                if (_licenseEverChecked && (now - _lastLicenseCheck) < LicenseCheckInterval)
                    return _licenseEnabled;

                bool enabled;
                try
                {
                    enabled = PluginContext.Licensing.IsEnabled(BalancerModuleId);
                }
                catch (Exception ex)
                {
                    // A failed check disables balancing for a full interval; the warning is logged
                    // only on the very first check to avoid repeating it every five minutes.
                    if (!_licenseEverChecked)
                        PluginContext.Log.Warn($"[Balancer] License check failed: {ex.Message}. Balancing disabled.");
                    _licenseEnabled = false;
                    _licenseEverChecked = true;
                    _lastLicenseCheck = now;
                    return false;
                }

                if (!_licenseEverChecked || enabled != _licenseEnabled)
                {
                    PluginContext.Log.Info(
                        $"[Balancer] License module {BalancerModuleId}: {(enabled ? "ENABLED" : "NOT ENABLED")}. " +
                        $"Balancing {(enabled ? "ON" : "OFF")}");
                }

                _licenseEnabled = enabled;
                _licenseEverChecked = true;
                _lastLicenseCheck = now;
                return enabled;
            }
        }

        /// <summary>
        /// Сбрасывает закэшированное состояние лицензии, чтобы следующий вызов IsEnabled
        /// перечитал её напрямую, не дожидаясь истечения пятиминутного кэша.
        /// </summary>
        private void InvalidateLicenseCache()
        {
            // Resetting only the timestamp leaves _licenseEverChecked true, so the fast path still
            // fails the interval test and the next call rechecks.
            _lastLicenseCheck = DateTime.MinValue;
        }

        private void UpdateFinishedAt(OrderBalanceResult result)
        {
            bool allFinished = result.Assignments.Count > 0 && result.Assignments.All(a => a.IsFinished);

            if (allFinished && result.FinishedAt == null)
                result.FinishedAt = DateTime.UtcNow;
            else if (!allFinished && result.FinishedAt != null)
                result.FinishedAt = null;
        }

        /// <summary>
        /// Нагрузка очереди = число заказов, у которых есть хотя бы одно активное назначение
        /// (IsActive == true) на эту очередь. Нагрузка для каждой очереди считается независимо.
        /// </summary>
        private Dictionary<string, int> ComputeQueueLoads(HashSet<string> queueCodes)
        {
            var loads = new Dictionary<string, int>(StringComparer.Ordinal);
            // Все кандидат-очереди входят в словарь с нагрузкой 0
            foreach (var code in queueCodes)
            {
                loads[code] = 0;
            }

            foreach (var order in _orderResults.Values)
            {
                // Per-order set: an order with three active dishes on queue X adds 1 to X, not 3,
                // so load means orders in progress, not dishes.
                var activeCodes = new HashSet<string>(StringComparer.Ordinal);
                foreach (var a in order.Assignments)
                {
                    // Учитываются только активные назначения на запрошенные очереди;
                    // каждая очередь считается не более одного раза на заказ.
                    if (a.IsActive && loads.ContainsKey(a.QueueCode))
                        activeCodes.Add(a.QueueCode);
                }

                foreach (var code in activeCodes)
                    loads[code]++;
            }

            return loads;
        }

        private void LogAssignments(Guid kitchenOrderId, List<BalanceAssignment> assignments, string context)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[Balancer] {context} for order {kitchenOrderId}, {assignments.Count} assignment(s):");

            var byQueue = assignments.GroupBy(a => a.QueueCode);
            foreach (var group in byQueue)
            {
                var name = group.First().QueueName;
                var displayName = string.IsNullOrEmpty(name) ? group.Key : name;
                var itemIds = string.Join(", ", group.Select(a => a.ItemId));
                sb.AppendLine($"  Queue {displayName}: items=[{itemIds}]");
            }

            PluginContext.Log.Info(sb.ToString().TrimEnd());
        }

        private void LogQueueLoads(Guid kitchenOrderId)
        {
            var queueCodes = new HashSet<string>(StringComparer.Ordinal);
            var codeToName = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var r in _orderResults.Values)
            {
                foreach (var a in r.Assignments)
                {
                    queueCodes.Add(a.QueueCode);
                    if (!string.IsNullOrEmpty(a.QueueName) && !codeToName.ContainsKey(a.QueueCode))
                        codeToName[a.QueueCode] = a.QueueName;
                }
            }
            // No assignments anywhere means nothing to report, so the log line is skipped.
            if (queueCodes.Count == 0) return;

            var loads = ComputeQueueLoads(queueCodes);
            var sb = new System.Text.StringBuilder();
            sb.Append($"[Balancer] Queue loads after processing order {kitchenOrderId}: ");
            var loadStr = string.Join(", ", loads.OrderBy(kv => kv.Key)
                .Select(kv =>
                {
                    codeToName.TryGetValue(kv.Key, out var name);
                    var displayName = string.IsNullOrEmpty(name) ? kv.Key : name;
                    return $"{displayName} = {kv.Value}";
                }));
            sb.Append(loadStr);
            PluginContext.Log.Info(sb.ToString());
        }
    }
}
