using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Models.Balancing;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services.Balancing
{
    /// <summary>
    /// Service that orchestrates order balancing across kitchen queues.
    /// </summary>
    public class OrderBalancerService
    {
        private volatile BalanceData _balanceData;
        private readonly KdsSqliteStorage _sqliteStorage;

        /// <summary>Per-order balance results, keyed by kitchen order ID.</summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, OrderBalanceResult> _orderResults
            = new System.Collections.Concurrent.ConcurrentDictionary<Guid, OrderBalanceResult>();

        /// <summary>Cached license state with 5-minute refresh interval.</summary>
        private volatile bool _licenseEnabled;
        // Initial state is "not yet checked" (false); the first CheckLicense call
        // will populate _licenseEnabled from the real license state.
        private volatile bool _licenseEverChecked;
        private DateTime _lastLicenseCheck = DateTime.MinValue;
        private static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromMinutes(5);
        private readonly object _licenseLock = new object();

        public OrderBalancerService(KdsSqliteStorage sqliteStorage)
        {
            _sqliteStorage = sqliteStorage ?? throw new ArgumentNullException(nameof(sqliteStorage));
            _balanceData = new BalanceData();
        }

        /// <summary>Returns true if balancing is enabled (license module check).</summary>
        public bool IsEnabled => CheckLicense();

        /// <summary>
        /// Restores balancer state from SQLite after a plugin restart.
        /// Must be called once at initialization before any ProcessOrder call.
        /// </summary>
        public void RestoreFromSqlite()
        {
            try
            {
                var allData = _sqliteStorage.LoadAllAssignmentsGrouped();
                int totalAssignments = 0;
                foreach (var kvp in allData)
                {
                    var result = new OrderBalanceResult
                    {
                        KitchenOrderId = kvp.Key,
                        Assignments = kvp.Value
                    };
                    // An entry already in memory under the same key is replaced. If loading throws
                    // partway, orders added before the failure remain.
                    _orderResults[kvp.Key] = result;
                    totalAssignments += kvp.Value.Count;
                }
                PluginContext.Log.Info($"[Balancer] Restored {allData.Count} orders with {totalAssignments} assignments from SQLite");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[Balancer] RestoreFromSqlite failed: {ex}");
            }
        }

        /// <summary>Updates balance data from fresh settings and forces a license re-check.</summary>
        public void UpdateSettings(KdsSettingsData settings)
        {
            // The license cache is invalidated so a settings change also picks up a changed
            // license state on the next call.
            _balanceData = BalanceData.Create(settings);
            InvalidateLicenseCache();
            LogBalancingModes(settings);
            PluginContext.Log.Info("[Balancer] BalanceData updated from settings");
        }

        private volatile HashSet<string> _excludedQueueCodes = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Updates queue codes excluded from balancing (cooking-place queues).</summary>
        public void SetExcludedQueueCodes(HashSet<string> codes)
        {
            // Null means no exclusions. The set is stored as given, with the caller's comparer.
            _excludedQueueCodes = codes ?? new HashSet<string>(StringComparer.Ordinal);
            PluginContext.Log.Info($"[Balancer] Excluded queue codes updated: [{string.Join(", ", _excludedQueueCodes)}]");
        }

        /// <summary>
        /// Process an order: balance any new items, update existing assignments.
        /// Does nothing when balancing is not licensed.
        /// Skips when items is null or empty — does NOT call ClearOrder; use explicit
        /// cleanup (orders-removed loop) for that.
        /// </summary>
        /// <param name="kitchenOrderId">The kitchen order ID.</param>
        /// <param name="items">Kitchen order cooking items.</param>
        /// <param name="packedStatusOnCookingEnabled">If true, packed items are done.</param>
        public void ProcessOrder(Guid kitchenOrderId, IReadOnlyList<IKitchenOrderCookingItem> items, bool packedStatusOnCookingEnabled = false)
        {
            // When unlicensed, tracked orders are neither updated nor cleared.
            if (!IsEnabled)
                return;

            // Skip empty orders — do NOT clear; explicit cleanup handles removal.
            if (items == null || items.Count == 0)
                return;

            // Every later step uses this local, so one call never mixes old and new settings.
            var balanceData = _balanceData;  // snapshot — safe if UpdateSettings swaps mid-call
            if (balanceData == null)
                return;

            try
            {
                bool anyChanged = false;

                // Items already tracked keep their queue and only have status and dish count
                // refreshed. Only items reported by GetNewItems are balanced, so an existing dish
                // never moves to another queue.
                if (_orderResults.TryGetValue(kitchenOrderId, out var result))
                {
                    // Existing order — update finish statuses and dish counts
                    anyChanged = UpdateExistingAssignments(result, items, balanceData, packedStatusOnCookingEnabled);

                    // Process any newly appeared items
                    var newItems = result.GetNewItems(items);
                    if (newItems.Count > 0)
                    {
                        // The map is built before the new assignments are appended, so it reflects
                        // only the queues the order already occupies. New items of a queue type
                        // the order already uses stay on that queue instead of going to the least
                        // loaded one.
                        var preferredQueueByType = BuildPreferredQueueByType(result);
                        var newAssignments = BalanceItems(newItems, balanceData, packedStatusOnCookingEnabled, preferredQueueByType);
                        if (newAssignments.Count > 0)
                        {
                            result.Assignments = result.Assignments.Concat(newAssignments).ToList();
                            anyChanged = true;
                            LogAssignments(kitchenOrderId, newAssignments, "New items balanced (rebalance)");
                        }
                    }
                }
                else
                {
                    // First time seeing this order
                    var assignments = BalanceItems(items, balanceData, packedStatusOnCookingEnabled);
                    result = new OrderBalanceResult
                    {
                        KitchenOrderId = kitchenOrderId,
                        Assignments = assignments
                    };
                    // The order is stored even when no assignment was made, so later calls take
                    // the existing-order path. It is not persisted in that case, and a restart
                    // brings it back as unseen.
                    _orderResults[kitchenOrderId] = result;
                    anyChanged = assignments.Count > 0;
                    if (assignments.Count > 0)
                        LogAssignments(kitchenOrderId, assignments, "First balance");
                }

                if (anyChanged)
                    LogQueueLoads(kitchenOrderId);

                if (anyChanged)
                {
                    UpdateFinishedAt(result);

                    // Persist to SQLite (write-through)
                    try
                    {
                        // ToList hands storage a separate list, not the live Assignments list.
                        _sqliteStorage.UpsertAssignments(kitchenOrderId, result.Assignments.ToList());
                    }
                    catch (Exception ex)
                    {
                        // A failed write leaves the in-memory state updated. Stored rows stay as
                        // they were until a later successful upsert for this order.
                        PluginContext.Log.Error($"[Balancer] SQLite upsert failed for order {kitchenOrderId}: {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is contained here, so one bad order does not break the caller's
                // processing of other orders.
                PluginContext.Log.Error($"[Balancer] ProcessOrder failed for order {kitchenOrderId}: {ex}");
            }
        }

        /// <summary>
        /// Gets the set of queue codes that are assigned for a specific item in an order.
        /// </summary>
        public HashSet<string> GetAssignedQueueCodes(Guid kitchenOrderId, Guid itemId)
        {
            // Null means the order is not tracked, which callers can tell apart from a tracked
            // order with no queues for the item.
            if (!_orderResults.TryGetValue(kitchenOrderId, out var result))
                return null;

            return result.GetQueueCodes(itemId);
        }

        /// <summary>Removes all tracked data for a specific order (memory + SQLite).</summary>
        public void ClearOrder(Guid kitchenOrderId)
        {
            // The SQLite delete runs even when the order is not in memory, so stored rows for
            // untracked orders are removed too.
            if (_orderResults.TryRemove(kitchenOrderId, out var removed))
            {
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
                _sqliteStorage.DeleteAssignments(kitchenOrderId);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[Balancer] SQLite delete failed for order {kitchenOrderId}: {ex}");
            }
        }

        /// <summary>Removes tracked orders that are no longer active.</summary>
        public void ClearRemovedOrders(HashSet<Guid> activeOrderIds)
        {
            // A null set does nothing, while an empty set clears every tracked order.
            if (activeOrderIds == null)
                return;

            // Keys are collected first, so the removals run after the scan.
            var toRemove = new List<Guid>();
            foreach (var key in _orderResults.Keys)
            {
                if (!activeOrderIds.Contains(key))
                    toRemove.Add(key);
            }

            foreach (var orderId in toRemove)
                ClearOrder(orderId);
        }

        /// <summary>
        /// Returns kitchen order IDs that are expired:
        /// — exceeded maxLifetime since creation, or
        /// — all items finished and finishedRetention elapsed.
        /// </summary>
        public List<Guid> GetExpiredOrderIds(TimeSpan maxLifetime, TimeSpan finishedRetention)
        {
            var expired = new List<Guid>();
            var now = DateTime.UtcNow;

            foreach (var kvp in _orderResults)
            {
                var result = kvp.Value;

                // maxLifetime applies whether or not the order has finished.
                if ((now - result.CreatedAt) >= maxLifetime)
                {
                    expired.Add(kvp.Key);
                    continue;
                }

                // Normal case: all items done, retention window elapsed
                if (result.FinishedAt == null || result.Assignments.Count == 0)
                    continue;
                // Checked again because FinishedAt is recomputed only when ProcessOrder sees a
                // change.
                if (!result.Assignments.All(a => a.IsFinished))
                    continue;

                // Example: with a 10-minute retention, an order finished at T expires at T + 10
                // minutes or later.
                if ((now - result.FinishedAt.Value) >= finishedRetention)
                    expired.Add(kvp.Key);
            }

            return expired;
        }

        #region License

        private bool CheckLicense()
        {
            var now = DateTime.UtcNow;
            // Fast path: skip lock when cache is still fresh
            if (_licenseEverChecked && (now - _lastLicenseCheck) < LicenseCheckInterval)
                return _licenseEnabled;

            // Slow path: serialize refreshes
            lock (_licenseLock)
            {
                // Checked again under the lock because another thread may have refreshed while
                // this one waited. Without it the licensing call and its log line would repeat.
                if (_licenseEverChecked && (now - _lastLicenseCheck) < LicenseCheckInterval)
                    return _licenseEnabled;

                bool newState;
                try
                {
                    newState = PluginContext.Licensing.IsEnabled(21101601);
                }
                catch (Exception ex)
                {
                    // Only the first failure is logged. After that, failures silently keep
                    // balancing off until the next check, at most 5 minutes later.
                    if (!_licenseEverChecked)
                        PluginContext.Log.Warn($"[Balancer] License check failed: {ex.Message}. Balancing disabled.");
                    _licenseEnabled = false;
                    _licenseEverChecked = true;
                    _lastLicenseCheck = now;
                    return false;
                }

                // Logs only the first result and real state changes, not every 5-minute refresh.
                if (!_licenseEverChecked || newState != _licenseEnabled)
                    PluginContext.Log.Info(
                        $"[Balancer] License module {21101601}: {(newState ? "ENABLED" : "NOT ENABLED")}. " +
                        $"Balancing {(newState ? "ON" : "OFF")}");

                _licenseEnabled = newState;
                _licenseEverChecked = true;
                _lastLicenseCheck = now;
                return newState;
            }
        }

        private void InvalidateLicenseCache()
        {
            // Setting MinValue makes the elapsed time exceed the interval, so the next IsEnabled
            // call queries licensing. _licenseEverChecked stays true, so a failure after this is
            // not logged.
            _lastLicenseCheck = DateTime.MinValue;
        }

        #endregion

        #region Balance Logic

        /// <summary>
        /// Recomputes FinishedAt: set to now when all assignments are done (first time),
        /// reset to null when any assignment is not finished.
        /// </summary>
        private void UpdateFinishedAt(OrderBalanceResult result)
        {
            // An order with no assignments is never done, so its FinishedAt stays null.
            bool allDone = result.Assignments.Count > 0 &&
                           result.Assignments.All(a => a.IsFinished);

            // FinishedAt is set only on the first all-done moment, so retention counts from then.
            // It is cleared as soon as any assignment becomes unfinished again.
            if (allDone && result.FinishedAt == null)
                result.FinishedAt = DateTime.UtcNow;
            else if (!allDone && result.FinishedAt != null)
                result.FinishedAt = null;
        }

        /// <summary>
        /// Updates finish/active statuses and dish counts for existing assignments.
        /// If a previously tracked item is no longer in the API response (cancelled or removed),
        /// marks its assignment as Finished so the queue load is released.
        /// </summary>
        private bool UpdateExistingAssignments(OrderBalanceResult result, IReadOnlyList<IKitchenOrderCookingItem> items, BalanceData balanceData, bool packedStatusOnCookingEnabled)
        {
            bool changed = false;
            // Duplicate item IDs make ToDictionary throw. The outer catch in ProcessOrder then
            // logs it and skips the whole order for this call.
            var itemsById = items.ToDictionary(i => i.Id);

            foreach (var assignment in result.Assignments)
            {
                // These defaults apply when the assignment's queue code is no longer in the
                // current settings.
                int startStatus = 1;
                int endStatus = 7;
                if (balanceData.QueuesByCode.TryGetValue(assignment.QueueCode, out var queue))
                {
                    startStatus = queue.BalancingStartStatus;
                    endStatus = queue.BalancingEndStatus;
                }

                if (itemsById.TryGetValue(assignment.ItemId, out var item))
                {
                    var (isActive, isFinished) = BalancerFinishedStatuses.Evaluate(
                        item, packedStatusOnCookingEnabled, startStatus, endStatus);

                    if (isFinished != assignment.IsFinished || isActive != assignment.IsActive)
                    {
                        PluginContext.Log.Info(
                            $"[Balancer] Order {result.KitchenOrderId}: item {assignment.ItemId} " +
                            $"on queue {(string.IsNullOrEmpty(assignment.QueueName) ? assignment.QueueCode : assignment.QueueName)} " +
                            $"status changed: IsFinished {assignment.IsFinished} -> {isFinished}, " +
                            $"IsActive {assignment.IsActive} -> {isActive}");
                        assignment.IsFinished = isFinished;
                        assignment.IsActive = isActive;
                        changed = true;
                    }

                    // Dish count is refreshed independently of the status change above.
                    int weight = BalancerDishLoad.GetWeight(item);
                    if (weight != assignment.DishCount)
                    {
                        PluginContext.Log.Info(
                            $"[Balancer] Order {result.KitchenOrderId}: item {assignment.ItemId} " +
                            $"dish count changed: {assignment.DishCount} -> {weight}");
                        assignment.DishCount = weight;
                        changed = true;
                    }
                }
                else if (!assignment.IsFinished)
                {
                    // Item vanished from API: mark Finished so queue load is decremented.
                    PluginContext.Log.Info(
                        $"[Balancer] Order {result.KitchenOrderId}: item {assignment.ItemId} not found in API, " +
                        $"marking finished on queue {(string.IsNullOrEmpty(assignment.QueueName) ? assignment.QueueCode : assignment.QueueName)} " +
                        $"(queue load decremented)");
                    // Once finished, later polls skip this branch, so the change is logged and
                    // persisted only once.
                    assignment.IsFinished = true;
                    assignment.IsActive = false;
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Balances a list of items across queues by their kitchen's queue types.
        /// For each applicable queue type the item goes to the preferred queue, if any,
        /// otherwise to the least-loaded candidate queue.
        /// </summary>
        private List<BalanceAssignment> BalanceItems(
            IReadOnlyList<IKitchenOrderCookingItem> items,
            BalanceData balanceData,
            bool packedStatusOnCookingEnabled,
            Dictionary<string, string> preferredQueueByType = null)
        {
            var assignments = new List<BalanceAssignment>();

            foreach (var item in items)
            {
                // An item without a kitchen uses an empty kitchen ID here and Guid.Empty as
                // CookingPlaceId.
                var kitchenId = item.Kitchen?.Id.ToString() ?? "";

                // For each applicable queue type (filtered by kitchen)
                var queueTypeIds = balanceData.GetApplicableQueueTypeIds(kitchenId);

                // An item gets one assignment per applicable queue type, so it can sit on several
                // queues at once.
                foreach (var queueTypeId in queueTypeIds)
                {
                    // Get candidate queues (filtered by kitchen)
                    var candidates = balanceData.GetCandidateQueues(queueTypeId, kitchenId);

                    // Filter out cooking-place queues
                    var excluded = _excludedQueueCodes;
                    // The set is read once into a local, so a concurrent SetExcludedQueueCodes
                    // cannot swap it between the check and the filter.
                    if (excluded.Count > 0)
                        candidates = candidates.Where(c => !excluded.Contains(c.Code)).ToList();

                    if (candidates.Count == 0)
                        continue;

                    // On a first balance no preferred map is passed, so every item goes to the
                    // least loaded candidate. Assignments made earlier in this same call are not
                    // yet in _orderResults, so they add nothing to the loads seen by later items.
                    var selectedQueue = GetSelectedQueue(candidates, queueTypeId, preferredQueueByType);
                    if (selectedQueue != null)
                    {
                        var (isActive, isFinished) = BalancerFinishedStatuses.Evaluate(
                            item, packedStatusOnCookingEnabled,
                            selectedQueue.BalancingStartStatus, selectedQueue.BalancingEndStatus);

                        PluginContext.Log.Info(
                            $"[Balancer] Item {item.Id}: queueType={queueTypeId}, " +
                            $"candidates=[{string.Join(", ", candidates.Select(c => c.DisplayName))}], " +
                            $"selected queue={selectedQueue.DisplayName}");

                        assignments.Add(new BalanceAssignment
                        {
                            ItemId = item.Id,
                            CookingPlaceId = item.Kitchen?.Id ?? Guid.Empty,
                            QueueTypeId = queueTypeId,
                            QueueCode = selectedQueue.Code,
                            QueueName = selectedQueue.Name,
                            QueueId = selectedQueue.Id,
                            DishCount = BalancerDishLoad.GetWeight(item),  // portion count
                            IsFinished = isFinished,
                            IsActive = isActive,
                        });
                    }
                }
            }

            return assignments;
        }

        /// <summary>
        /// Builds a map from queueTypeId → code of an active queue the order is currently
        /// assigned to. Used by GetSelectedQueue to keep the order on that queue.
        /// </summary>
        private Dictionary<string, string> BuildPreferredQueueByType(OrderBalanceResult result)
        {
            // Queue type IDs match case-insensitively here, while queue codes elsewhere are
            // compared ordinally.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in result.Assignments)
            {
                // Inactive assignments do not pin the order. Once none of its assignments of a
                // type are active, new items of that type go to the least loaded queue.
                if (!a.IsActive) continue;
                if (string.IsNullOrEmpty(a.QueueTypeId)) continue;
                // First active per QueueTypeId wins.
                if (!map.ContainsKey(a.QueueTypeId))
                    map[a.QueueTypeId] = a.QueueCode;
            }
            return map;
        }

        /// <summary>
        /// Picks the queue to assign the next dish to: the preferred queue for this
        /// queue type if it is among the candidates, otherwise the minimum-loaded candidate.
        /// </summary>
        private QueueInfo GetSelectedQueue(List<QueueInfo> candidates, string queueTypeId,
            Dictionary<string, string> preferredQueueByType)
        {
            if (preferredQueueByType != null &&
                preferredQueueByType.TryGetValue(queueTypeId, out var preferredCode))
            {
                // The preferred queue is used only while it is still a candidate for this kitchen
                // and not excluded. Otherwise load decides.
                var preferred = candidates.FirstOrDefault(c => c.Code == preferredCode);
                if (preferred != null) return preferred;
            }

            return GetMinimumLoadedQueue(candidates);
        }

        /// <summary>
        /// Picks the queue with the lowest current load from candidates.
        /// </summary>
        private QueueInfo GetMinimumLoadedQueue(List<QueueInfo> candidates)
        {
            if (candidates.Count == 0)
                return null;

            // A single candidate is returned without computing loads.
            if (candidates.Count == 1)
                return candidates[0];

            var queueCodes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var q in candidates)
                queueCodes.Add(q.Code);
            var queueLoads = ComputeQueueLoads(queueCodes);

            QueueInfo best = null;
            // Starting at int.MaxValue means the first candidate is always taken.
            int bestLoad = int.MaxValue;
            foreach (var candidate in candidates)
            {
                queueLoads.TryGetValue(candidate.Code, out int load);
                // Lowest load wins, and ties go to the ordinally smallest code whatever the
                // candidate order. For example, Q2=3, Q1=3, Q3=4 selects Q1.
                if (load < bestLoad)
                {
                    bestLoad = load;
                    best = candidate;
                }
                else if (load == bestLoad && best != null &&
                         string.CompareOrdinal(candidate.Code, best.Code) < 0)
                {
                    // Deterministic tie-break by queue code.
                    bestLoad = load;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Computes the current load per queue from all active assignments of all orders,
        /// counting only for queues in queueCodes. The counting unit depends on each
        /// queue's configured <see cref="BalancingMode"/>:
        /// <list type="bullet">
        ///   <item>ByDish queues count the dish count of every active assignment (at least 1).</item>
        ///   <item>Other queues count each order at most once.</item>
        /// </list>
        /// </summary>
        private Dictionary<string, int> ComputeQueueLoads(HashSet<string> queueCodes)
        {
            // Every requested code starts at 0, so a queue with no active work is reported and is
            // the preferred pick.
            var loads = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var code in queueCodes)
                loads[code] = 0;

            // Resolve per-queue balancing mode from the live BalanceData
            var balanceData = _balanceData;
            var queueModes = new Dictionary<string, BalancingMode>(StringComparer.Ordinal);
            bool anyByDish = false;
            foreach (var code in queueCodes)
            {
                // A code missing from the current settings counts as ByOrder.
                var mode = BalancingMode.ByOrder;
                if (balanceData != null && balanceData.QueuesByCode.TryGetValue(code, out var queue))
                    mode = queue.BalancingMode;
                queueModes[code] = mode;
                if (mode == BalancingMode.ByDish)
                    anyByDish = true;
            }

            // Fast path: no ByDish queues — count each order once per queue
            if (!anyByDish)
            {
                // When no queue is ByDish, this gives the same result as the mixed path. An order
                // adds at most 1 to each queue it is active on.
                foreach (var orderResult in _orderResults.Values)
                {
                    var activeCodes = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var assignment in orderResult.Assignments)
                    {
                        if (assignment.IsActive && loads.ContainsKey(assignment.QueueCode))
                        {
                            activeCodes.Add(assignment.QueueCode);
                        }
                    }
                    foreach (var code in activeCodes)
                    {
                        loads[code]++;
                    }
                }
                return loads;
            }

            // Mixed path: mode-aware counting.
            foreach (var orderResult in _orderResults.Values)
            {
                HashSet<string> byOrderCodes = null;
                foreach (var assignment in orderResult.Assignments)
                {
                    if (!assignment.IsActive || !loads.ContainsKey(assignment.QueueCode))
                        continue;

                    // Indexing cannot miss, because loads and queueModes are built from the same
                    // codes.
                    if (queueModes[assignment.QueueCode] == BalancingMode.ByDish)
                    {
                        // Count portions of every assignment
                        loads[assignment.QueueCode] += (assignment.DishCount > 0) ? assignment.DishCount : 1;
                    }
                    else
                    {
                        if (byOrderCodes == null)
                            byOrderCodes = new HashSet<string>(StringComparer.Ordinal);
                        byOrderCodes.Add(assignment.QueueCode);
                    }
                }

                // Count the order once for each of its other queues
                if (byOrderCodes != null)
                {
                    foreach (var code in byOrderCodes)
                    {
                        loads[code]++;
                    }
                }
            }

            return loads;
        }

        /// <summary>Logs the resolved balancing modes per QueueType for diagnostic purposes.</summary>
        private void LogBalancingModes(KdsSettingsData settings)
        {
            if (settings?.QueueTypes == null || settings.QueueTypes.Count == 0)
            {
                PluginContext.Log.Info("[Balancer] No queue types configured; balancing mode defaults to ByOrder.");
                return;
            }

            var parts = new List<string>();
            foreach (var kvp in settings.QueueTypes)
            {
                var dto = kvp.Value;
                if (dto == null) continue;
                var raw = string.IsNullOrEmpty(dto.BalancingMode) ? "<empty>" : dto.BalancingMode;
                var mode = BalancingModeParser.Parse(dto.BalancingMode);
                parts.Add($"{dto.Name} (id={dto.Guid}) = {mode} (raw '{raw}')");
            }
            PluginContext.Log.Info($"[Balancer] Queue type balancing modes: {(parts.Count == 0 ? "none" : string.Join("; ", parts))}");
        }

        /// <summary>Logs a detailed breakdown of assignments grouped by queue for diagnostics.</summary>
        private void LogAssignments(Guid kitchenOrderId, List<BalanceAssignment> assignments, string context)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"[Balancer] {context} for order {kitchenOrderId}, {assignments.Count} assignment(s):");

            foreach (var group in assignments.GroupBy(a => a.QueueCode))
            {
                // The label comes from the first assignment in the group, falling back to the code
                // when it is empty.
                var queueDisplayName = group.First().QueueName;
                var queueLabel = string.IsNullOrEmpty(queueDisplayName) ? group.Key : queueDisplayName;
                var itemIds = string.Join(", ", group.Select(a => a.ItemId));
                sb.AppendLine($"  Queue {queueLabel}: items=[{itemIds}]");
            }

            PluginContext.Log.Info(sb.ToString().TrimEnd());
        }

        /// <summary>Logs current queue loads computed from all active assignments across orders.</summary>
        private void LogQueueLoads(Guid kitchenOrderId)
        {
            var queueCodes = new HashSet<string>(StringComparer.Ordinal);
            var codeToName = new Dictionary<string, string>(StringComparer.Ordinal);
            // Every queue with any assignment is listed, including queues whose assignments are
            // all inactive, which then show 0.
            foreach (var orderResult in _orderResults.Values)
            {
                foreach (var assignment in orderResult.Assignments)
                {
                    queueCodes.Add(assignment.QueueCode);
                    if (!string.IsNullOrEmpty(assignment.QueueName) && !codeToName.ContainsKey(assignment.QueueCode))
                        codeToName[assignment.QueueCode] = assignment.QueueName;
                }
            }

            if (queueCodes.Count == 0) return;

            var loads = ComputeQueueLoads(queueCodes);
            var sb = new StringBuilder();
            sb.Append($"[Balancer] Queue loads after processing order {kitchenOrderId}: ");
            sb.Append(string.Join(", ", loads
                .OrderBy(kv => kv.Key)
                .Select(kv =>
                {
                    codeToName.TryGetValue(kv.Key, out var name);
                    var displayName = string.IsNullOrEmpty(name) ? kv.Key : name;
                    return $"{displayName} = {kv.Value}";
                })));
            PluginContext.Log.Info(sb.ToString());
        }
        #endregion
    }
}
