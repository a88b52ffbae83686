/*
 * Keeps a virtual kitchen processing status for each order on each screen, so a KDS screen can
 * show an order at a stage different from its real status in iiko. The statuses live in a
 * concurrent in-memory dictionary that is mirrored to SQLite storage; the constructor loads all
 * stored rows once, and after that reads use only the dictionary. Writes and removals update the
 * dictionary first, then storage, and storage failures are logged rather than thrown. Screen
 * predicates drive initialization, propagation of a bump to other screens and pull-forward from
 * delivery state. Real status changes go to iiko through the operation dispatcher; undo records
 * let a later undo restore what was changed, but only if nothing else changed it first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Storage;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Сервис управления виртуальными статусами блюд.
    /// Виртуальный статус отделяет визуальную реальность KDS от iiko.
    /// </summary>
    public class VirtualStatusService
    {
        /// <summary>
        /// Persistence for virtual statuses; used only at construction for reads and on every write
        /// or removal.
        /// </summary>
        private readonly KdsSqliteStorage _storage;
        private readonly IStatusMappingService _statusMapper;
        private readonly IKitchenOperationDispatcher _opsDispatcher;
        /// <summary>
        /// Keyed by order and screen code, so one order can sit at a different virtual status on
        /// each screen; screen codes are compared with ordinary case-sensitive string equality.
        /// </summary>
        private readonly ConcurrentDictionary<(Guid orderId, string screenCode), KitchenOrderProcessingStatus> _cache
            = new ConcurrentDictionary<(Guid, string), KitchenOrderProcessingStatus>();

        public VirtualStatusService(
            KdsSqliteStorage storage,
            IStatusMappingService statusMapper,
            IKitchenOperationDispatcher opsDispatcher)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _statusMapper = statusMapper ?? throw new ArgumentNullException(nameof(statusMapper));
            _opsDispatcher = opsDispatcher ?? throw new ArgumentNullException(nameof(opsDispatcher));

            // Runs once, so rows written to storage by anything other than this instance after
            // construction are never seen.
            LoadFromDb();
        }

        private void LoadFromDb()
        {
            // A storage failure is logged instead of breaking construction, and the service starts
            // with whatever was loaded before the failure, possibly nothing.
            try
            {
                var records = _storage.LoadAllVirtualStatuses();
                foreach (var rec in records)
                {
                    // The indexer overwrites, so if storage returned the same order and screen
                    // twice, the later row wins; the stored integer is cast back to the enum
                    // unchecked.
                    _cache[(rec.OrderId, rec.ScreenCode)] = (KitchenOrderProcessingStatus)rec.Status;
                }
                PluginContext.Log.Info($"[VirtualStatus] Loaded {records.Count} virtual statuses from DB");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[VirtualStatus] Failed to load from DB: {ex}");
            }
        }

        /// <summary>
        /// Reads only the in-memory cache; null means this order is not tracked on this screen.
        /// </summary>
        public KitchenOrderProcessingStatus? GetVirtualStatus(Guid orderId, string screenCode)
        {
            if (_cache.TryGetValue((orderId, screenCode), out var status))
                return status;
            return null;
        }

        public void SetVirtualStatus(Guid orderId, string screenCode, KitchenOrderProcessingStatus status)
        {
            // The cache is updated before storage, so if the upsert fails the in-memory value
            // still changes; it then differs from the database until a later write succeeds, and a
            // restart would reload the old value.
            _cache[(orderId, screenCode)] = status;
            try
            {
                _storage.UpsertVirtualStatus(orderId, screenCode, (int)status);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[VirtualStatus] Failed to persist status for order {orderId} screen {screenCode}: {ex}");
            }
        }

        /// <summary>
        /// Инициализира виртуален статус от реален, ако поръчката още няма такъв на екрана.
        /// Ако реалният статус не се показва на екрана, поръчката получава първия статус от предикатите,
        /// освен ако още не е достигнала входния статус или вече е минала последния.
        /// </summary>
        public KitchenOrderProcessingStatus? InitializeIfNeeded(
            Guid orderId,
            string screenCode,
            KitchenOrderProcessingStatus realStatus,
            List<OrderStatusPredicate> predicates)
        {
            // If already initialized, return cached value
            if (_cache.TryGetValue((orderId, screenCode), out var existing))
                return existing;

            // A screen with no predicates has no status flow, so nothing is stored and null is
            // returned; a later call will evaluate again.
            if (predicates == null || !predicates.Any())
                return null;

            // When the real status is one the screen shows, the virtual status simply starts equal
            // to it.
            if (predicates.Any(p => p.ShowStatus == realStatus))
            {
                SetVirtualStatus(orderId, screenCode, realStatus);
                PluginContext.Log.Info($"[VirtualStatus] Init order {orderId} screen {screenCode}: virtual={realStatus} (matches real)");
                return realStatus;
            }

            // Statuses are compared by their integer values. Example: if the screen's ShowStatus
            // values are 2 and 5, a real status of 1 returns null, 6 returns null, and 3 falls
            // through to the fallback. Nothing is stored in the null cases, so the order is
            // checked again on the next call.
            var minShow = predicates.Min(p => (int)p.ShowStatus);
            if ((int)realStatus < minShow)
            {
                PluginContext.Log.Info($"[VirtualStatus] Init order {orderId} screen {screenCode}: " +
                    $"order not yet reached entry status (real={realStatus}, minShow={minShow}), not displaying");
                return null;
            }

            var maxShow = predicates.Max(p => (int)p.ShowStatus);
            if ((int)realStatus > maxShow)
            {
                PluginContext.Log.Info($"[VirtualStatus] Init order {orderId} screen {screenCode}: " +
                    $"order already completed (real={realStatus}), not displaying");
                return null;
            }

            // Uses the first predicate in list order, which is not necessarily the one with the
            // lowest ShowStatus.
            var fallbackStatus = predicates.First().ShowStatus;
            SetVirtualStatus(orderId, screenCode, fallbackStatus);
            PluginContext.Log.Info($"[VirtualStatus] Init order {orderId} screen {screenCode}: virtual={fallbackStatus} (fallback, real={realStatus})");
            return fallbackStatus;
        }

        public void RemoveVirtualStatus(Guid orderId, string screenCode)
        {
            // Removing a key that is not present is a no-op; storage deletion is still attempted.
            _cache.TryRemove((orderId, screenCode), out _);
            try
            {
                _storage.DeleteVirtualStatus(orderId, screenCode);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[VirtualStatus] Failed to delete for order {orderId} screen {screenCode}: {ex}");
            }
        }

        /// <summary>
        /// Изчиства виртуалните статуси за поръчки, които вече не съществуват в iiko (изтрити).
        /// </summary>
        public void ClearRemovedOrders(HashSet<Guid> existingOrderIds)
        {
            // Takes a snapshot of the stale keys before removing them, so the dictionary is not
            // modified while this query is building its list.
            var keysToRemove = _cache.Keys
                .Where(k => !existingOrderIds.Contains(k.orderId))
                .ToList();

            foreach (var key in keysToRemove)
            {
                _cache.TryRemove(key, out _);
            }

            // Storage is cleaned only when at least one cached key was stale; the storage call
            // then deletes every row whose order is not in the given set, not just the keys
            // removed here.
            if (keysToRemove.Any())
            {
                try
                {
                    _storage.DeleteVirtualStatusesNotIn(existingOrderIds);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"[VirtualStatus] Failed to clean removed orders: {ex}");
                }

                // The count is logged even when the storage delete failed, so it reflects only the
                // cache removal.
                PluginContext.Log.Info($"[VirtualStatus] Cleaned {keysToRemove.Count} statuses for removed orders");
            }
        }

        /// <summary>
        /// Връща поръчките на екрана, чийто виртуален статус няма следващ статус за бумп
        /// (краен статус на екрана) и затова чакат синхронизация.
        /// </summary>
        public List<(Guid orderId, KitchenOrderProcessingStatus virtualStatus)> GetPendingSyncOrders(string screenCode, List<OrderStatusPredicate> predicates)
        {
            // A null predicate list yields an empty result rather than treating every order as
            // pending.
            var result = new List<(Guid, KitchenOrderProcessingStatus)>();
            if (predicates == null)
                return result;

            // Iterates the live concurrent dictionary without a lock, so entries added or removed
            // during the loop may or may not appear.
            foreach (var entry in _cache)
            {
                if (entry.Key.screenCode != screenCode) continue;

                // A virtual status that matches no predicate counts as pending, the same as a
                // predicate with no BumpToStatus.
                var predicate = predicates.FirstOrDefault(p => p.ShowStatus == entry.Value);
                if (predicate != null && predicate.BumpToStatus != null)
                    continue;

                result.Add((entry.Key.orderId, entry.Value));
            }
            return result;
        }

        /// <summary>
        /// Проверява дали има друг екран (освен подадения), който показва поръчката
        /// в този или по-късен статус.
        /// </summary>
        private bool HasDownstreamScreen(string bumpingScreenCode, KitchenOrderProcessingStatus virtualStatus,
            IReadOnlyList<KdsScreenDto> allScreens)
        {
            // Without a screen list, no other screen can hold the order, so it is treated as the
            // last in the chain.
            if (allScreens == null) return false;
            foreach (var s in allScreens)
            {
                if (s == null) continue;
                if (s.Code == bumpingScreenCode) continue;
                if (!s.HasOrderStatusPredicates || s.OrderStatusPredicates == null || !s.OrderStatusPredicates.Any()) continue;

                // Equal counts as downstream: another screen whose predicates include the current
                // status, or any later one by enum order, still receives the flow. For example,
                // virtual 3 against another screen showing 1 and 3 returns true.
                bool receivesFlow = s.OrderStatusPredicates.Any(p => p.ShowStatus >= virtualStatus);
                if (receivesFlow)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Синхронизира поръчката към iiko като Served, когато е в краен статус на екрана,
        /// няма друг екран надолу по веригата и всички блюда са сервирани.
        /// </summary>
        public bool TrySyncToIiko(Guid orderId, string screenCode, KdsScreenDto screen, IKitchenOrder kitchenOrder,
            Data.Security.ICredentials credentials = null, IReadOnlyList<KdsScreenDto> allScreens = null)
        {
            // Sync needs both predicate lists on the screen; missing either one returns false
            // without touching iiko.
            if (screen?.OrderStatusPredicates == null || screen.MainItemPredicates == null)
                return false;

            // An order with no virtual status on this screen is not being tracked here, so there
            // is nothing to sync.
            var virtualStatus = GetVirtualStatus(orderId, screenCode);
            if (virtualStatus == null)
                return false;

            // Синхронизираме само от краен статус на екрана (предикат без BumpToStatus)
            var vsPredicate = screen.OrderStatusPredicates
                .FirstOrDefault(p => p.ShowStatus == virtualStatus.Value);
            // A null vsPredicate, meaning the virtual status is not one this screen shows, also
            // passes as a final status.
            if (vsPredicate != null && vsPredicate.BumpToStatus != null)
                return false;

            // Друг екран още показва поръчката — не синхронизираме
            if (HasDownstreamScreen(screenCode, virtualStatus.Value, allScreens))
                return false;

            // Deleted items are ignored, and an order with no remaining items never syncs.
            var items = kitchenOrder.Items?.Where(item => !item.Deleted).ToList();
            if (items == null || !items.Any())
                return false;

            // Every remaining item must already be Served on its own; this method changes only the
            // order-level status.
            var allItemsServed = items.All(item =>
                item.ProcessingStatus == KitchenOrderItemProcessingStatus.Served);

            if (!allItemsServed)
                return false;

            try
            {
                // Equals the count of remaining items above; used only for the log message.
                var totalItems = kitchenOrder.Items?.Count(i => !i.Deleted) ?? 0;

                // If iiko already reports the order as Served, the dispatcher is skipped, but the
                // virtual status is still removed and true is returned.
                if (kitchenOrder.ProcessingStatus != KitchenOrderProcessingStatus.Served)
                {
                    PluginContext.Log.Info($"[VirtualStatus] SYNC: order {orderId} (#{kitchenOrder.Number}) -> Served " +
                        $"(virtual={virtualStatus}, all {totalItems} items served)");
                    _opsDispatcher.SetOrderStatus(kitchenOrder, KitchenOrderProcessingStatus.Served, credentials);
                }

                // ✅ ИЗТРИВАМЕ ВИРТУАЛНИЯ СТАТУС, ЗАЩОТО ПОРЪЧКАТА Е СЕРВИРАНА
                RemoveVirtualStatus(orderId, screenCode);

                PluginContext.Log.Info($"[VirtualStatus] SYNC completed for order {orderId}");
                return true;
            }
            catch (PermissionDeniedException)
            {
                // ⭐ Permission должны быть проброшены наверх, не глотать!
                throw;
            }
            catch (Exception ex)
            {
                // On other failures the virtual status is kept, so a later call can try the sync
                // again.
                PluginContext.Log.Error($"[VirtualStatus] SYNC failed for order {orderId}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Синхронизира ръчна смяна на статус към iiko веднага. Не чака Served.
        /// Записва предишния и новия статус в undoRecord, за да може бумпът да бъде отменен.
        /// </summary>
        public void SyncManualStatusToIiko(Guid orderId, IKitchenOrder kitchenOrder,
            KitchenOrderProcessingStatus virtualStatus,
            Data.Security.ICredentials credentials = null,
            OrderBumpUndoRecord undoRecord = null)
        {
            try
            {
                // Compared as integers, so iiko is only ever moved forward. Example: real 4 with
                // virtual 3 is skipped, and real 2 with virtual 3 is sent.
                var realStatus = kitchenOrder.ProcessingStatus;
                if ((int)realStatus >= (int)virtualStatus)
                {
                    PluginContext.Log.Info(
                        $"[DeliverySync] SKIP order {orderId} (#{kitchenOrder.Number}): " +
                        $"real ProcessingStatus={realStatus} >= virtual={virtualStatus}");
                    return;
                }

                PluginContext.Log.Info(
                    $"[DeliverySync] SYNC order {orderId} (#{kitchenOrder.Number}): " +
                    $"ManualStatus {realStatus} -> {virtualStatus}");

                // Sends the virtual status as-is, with no mapping.
                _opsDispatcher.SetOrderStatus(kitchenOrder, virtualStatus, credentials);

                // The undo record is filled only after the dispatcher call returns, so after a
                // failed call it stays empty and RestoreManualStatusToIiko does nothing.
                if (undoRecord != null)
                {
                    undoRecord.ManualStatusBefore = realStatus;
                    undoRecord.ManualStatusAfter = virtualStatus;
                }

                PluginContext.Log.Info(
                    $"[DeliverySync] SYNC completed for order {orderId} (#{kitchenOrder.Number})");
            }
            catch (PermissionDeniedException)
            {
                // Permission errors reach the caller; every other failure below is only logged,
                // and the caller gets no signal.
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[DeliverySync] SYNC failed for order {orderId}: {ex}");
            }
        }

        /// <summary>
        /// Връща ръчния статус в iiko към предишната му стойност при undo на бумп.
        /// Пропуска възстановяването, ако реалният статус вече е променен от друго събитие.
        /// </summary>
        public void RestoreManualStatusToIiko(Guid orderId, IKitchenOrder kitchenOrder,
            OrderBumpUndoRecord undoRecord,
            Data.Security.ICredentials credentials = null)
        {
            // Both halves of the record are required; a record from a skipped or failed sync has
            // neither, so there is nothing to undo.
            if (undoRecord?.ManualStatusAfter == null || undoRecord.ManualStatusBefore == null)
                return;

            // Re-reads the order by id so the check below uses the current real status; if the
            // lookup returns null, the passed instance is used instead.
            var live = PluginContext.Operations.TryGetKitchenOrderById(kitchenOrder.Id)
                       ?? kitchenOrder;

            // Restores only if iiko still shows the status this bump set; any other value means a
            // later event changed it, and overwriting that change would lose it.
            if (live.ProcessingStatus != undoRecord.ManualStatusAfter.Value)
            {
                PluginContext.Log.Info(
                    $"[DeliverySync] SKIP manual status restore for order {orderId} (#{live.Number}): " +
                    $"real ProcessingStatus={live.ProcessingStatus}, expected " +
                    $"{undoRecord.ManualStatusAfter.Value}");
                return;
            }

            try
            {
                PluginContext.Log.Info(
                    $"[DeliverySync] RESTORE manual status for order {orderId} (#{live.Number}): " +
                    $"{undoRecord.ManualStatusAfter.Value} -> {undoRecord.ManualStatusBefore.Value} (undo of bump)");

                // Acts on the re-read order, not the one passed in.
                _opsDispatcher.SetOrderStatus(live, undoRecord.ManualStatusBefore.Value, credentials);
            }
            catch (PermissionDeniedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, unlike the full exception logged
                // elsewhere.
                PluginContext.Log.Error($"[DeliverySync] Failed to restore manual status for order {orderId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Придвижва виртуалния статус напред, когато доставката на поръчката вече е доставена или затворена:
        /// виртуалният статус става крайният статус на последния предикат на екрана.
        /// </summary>
        public bool TryPullForwardFromReal(Guid orderId, string screenCode, IKitchenOrder kitchenOrder,
            List<OrderStatusPredicate> predicates)
        {
            // Needs predicates to compute a target and an existing virtual status to move; without
            // either, nothing changes.
            if (predicates == null || !predicates.Any()) return false;

            var virtualStatus = GetVirtualStatus(orderId, screenCode);
            if (virtualStatus == null) return false;

            var vst = virtualStatus.Value;

            // Доставената поръчка отива в крайния статус на екрана
            if (kitchenOrder.BaseOrderId != Guid.Empty)
            {
                try
                {
                    // Only delivery orders are considered; other base order types, or a failed
                    // lookup, leave the status unchanged.
                    var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                    if (baseOrder is IDeliveryOrder delivery)
                    {
                        var ds = delivery.DeliveryStatus;
                        if (ds == Data.Brd.DeliveryStatus.Delivered || ds == Data.Brd.DeliveryStatus.Closed)
                        {
                            // The last predicate in list order defines the screen's end state.
                            var lastPredicate = predicates.Last();
                            // If the last predicate bumps onward, the mapped bump target is used,
                            // so the order moves past the screen's final shown status; otherwise
                            // the target is that shown status.
                            var target = lastPredicate.BumpToStatus.HasValue
                                ? _statusMapper.MapToKitchenOrderProcessingStatus(lastPredicate.BumpToStatus.Value)
                                : lastPredicate.ShowStatus;
                            // Returns true only when the status actually changed, so repeated
                            // calls on an order already at the target return false.
                            if (vst != target)
                            {
                                PluginContext.Log.Info(
                                    $"[DeliverySync] PULL-FORWARD order {orderId} (#{kitchenOrder.Number}): " +
                                    $"delivery {ds}, virtual {vst} -> {target}");
                                SetVirtualStatus(orderId, screenCode, target);
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Lookup or mapping failures are logged as warnings, and the method falls
                    // through to return false.
                    PluginContext.Log.Warn($"[DeliverySync] Failed to check delivery status for order {orderId}: {ex.Message}");
                }
            }

            return false;
        }

        /// <summary>
        /// При бумп на един екран премества поръчката напред и на останалите екрани, където тя е в по-ранен статус:
        /// всеки екран получава най-късния си показван статус, който не надхвърля новия.
        /// </summary>
        public IReadOnlyList<string> PropagateStatusToOtherScreens(Guid orderId, string bumpingScreenCode,
            KitchenOrderProcessingStatus newStatus, IReadOnlyList<KdsScreenDto> allScreens,
            OrderBumpUndoRecord undoRecord = null)
        {
            // Holds the codes of the screens that actually changed, for the caller.
            var propagated = new List<string>();
            if (allScreens == null)
                return propagated;

            foreach (var other in allScreens)
            {
                // The bumping screen is skipped, because the caller sets its own status.
                if (other.Code == bumpingScreenCode) continue;
                if (!other.HasOrderStatusPredicates || other.OrderStatusPredicates == null || !other.OrderStatusPredicates.Any())
                    continue;

                var current = GetVirtualStatus(orderId, other.Code);
                // Picks the latest status this screen shows that does not go past newStatus.
                // Example: a screen showing 1, 3 and 5 with newStatus 4 gets 3; with newStatus 0
                // there is no match, and the screen is left alone.
                var target = other.OrderStatusPredicates
                    .Where(p => p.ShowStatus <= newStatus)
                    .OrderByDescending(p => p.ShowStatus)
                    .Select(p => (KitchenOrderProcessingStatus?)p.ShowStatus)
                    .FirstOrDefault();

                // Moves a screen only forward, or puts the order on a screen where it had no
                // status yet; a screen already at or past the target keeps its status.
                if (target != null && (current == null || (int)target.Value > (int)current.Value))
                {
                    // Capture the pre-propagation value so the one-time undo pass can restore it
                    // (only if still expected to be the propagated value — see RestorePropagatedStatuses).
                    undoRecord?.PropagatedStatuses.Add(new PropagatedStatusRestore
                    {
                        ScreenCode = other.Code,
                        PreviousStatus = current,
                        AppliedStatus = target.Value
                    });
                    // The undo entry is recorded before the write, with a null previous status
                    // when the order was not on that screen.
                    SetVirtualStatus(orderId, other.Code, target.Value);
                    PluginContext.Log.Info($"[VirtualStatus] PROPAGATE order {orderId} screen {other.Code}: " +
                        $"{(current.HasValue ? current.Value.ToString() : "<none>")} to {target.Value} (bumped on {bumpingScreenCode})");
                    // Only screens whose status changed are reported back.
                    propagated.Add(other.Code);
                }
            }

            return propagated;
        }

        /// <summary>
        /// Undo for <see cref="PropagateStatusToOtherScreens"/>: returns propagate-updated virtual
        /// statuses to their pre-propagation values. A screen is skipped if its status was already
        /// changed by another event (expected value no longer matches, or the row was removed),
        /// to avoid clobbering a post-bump change.
        /// </summary>
        public IReadOnlyList<string> RestorePropagatedStatuses(Guid orderId, IEnumerable<PropagatedStatusRestore> restores)
        {
            // A null list restores nothing and returns an empty list.
            var restored = new List<string>();
            if (restores == null) return restored;

            foreach (var r in restores)
            {
                // Entries with no screen code cannot be matched to a cache key, so they are
                // skipped.
                if (r == null || string.IsNullOrEmpty(r.ScreenCode)) continue;

                // A missing status never matches, so a screen whose row was removed after the bump
                // is skipped as well.
                var current = GetVirtualStatus(orderId, r.ScreenCode);
                if (!(current.HasValue && current.Value == r.AppliedStatus))
                {
                    PluginContext.Log.Info($"[VirtualStatus] SKIP restore for order {orderId} screen {r.ScreenCode}: " +
                        $"status is {(current.HasValue ? current.Value.ToString() : "<none>")}, expected {r.AppliedStatus} " +
                        "(screen was changed after the bump)");
                    continue;
                }

                // A recorded previous status is written back; a missing one means the propagation
                // put the order on this screen, so the row is removed instead.
                if (r.PreviousStatus.HasValue)
                {
                    SetVirtualStatus(orderId, r.ScreenCode, r.PreviousStatus.Value);
                    PluginContext.Log.Info($"[VirtualStatus] RESTORE order {orderId} screen {r.ScreenCode}: " +
                        $"back to {r.PreviousStatus.Value} (undo of propagation)");
                }
                else
                {
                    // The order wasn't on this screen at all before the propagation —
                    // remove the propagated row rather than invent one.
                    RemoveVirtualStatus(orderId, r.ScreenCode);
                    PluginContext.Log.Info($"[VirtualStatus] RESTORE order {orderId} screen {r.ScreenCode}: " +
                        "status removed — order was not on this screen before the bump (undo of propagation)");
                }
                // Screens that were restored or had their row removed are both reported; skipped
                // screens are not.
                restored.Add(r.ScreenCode);
            }

            return restored;
        }
    }
}
