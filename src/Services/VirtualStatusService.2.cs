/*
 * Keeps a per-screen kitchen status for each order in a concurrent in-memory map keyed by order id
 * and screen code, mirrored to SQLite storage, so screens can move orders through their own stages
 * without changing the real kitchen order. The constructor loads all stored entries, and each
 * later write updates the map first and then storage, where errors are only logged.
 * InitializeIfNeeded seeds an entry from a screen's order-status predicates, and
 * PropagateStatusToOtherScreens and TryPullForwardFromReal move entries forward. The sync step
 * sets the real order to Served once all live items are served, optionally auto-bumping items
 * first, and then drops the entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services;

/// <summary>
/// Управляет виртуальными статусами экранов кухни.
/// Вместо изменения статуса в iiko используется локальное хранилище/кеш.
/// При завершении заказа (📦) статус синхронится в iiko.
/// </summary>
public class VirtualStatusService
{
    /// <summary>
    /// The in-memory copy that all reads are served from; the key pairs order id with screen code,
    /// so one order holds an independent status on each screen, and screen codes match
    /// case-sensitively as plain string equality.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid OrderId, string ScreenCode), KitchenOrderProcessingStatus> _cache = new();
    private readonly KdsSqliteStorage _storage;
    private readonly IStatusMappingService _statusMapper;

    public VirtualStatusService(KdsSqliteStorage storage, IStatusMappingService statusMapper)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _statusMapper = statusMapper ?? throw new ArgumentNullException(nameof(statusMapper));
        // Loading runs inside the constructor, so the cache is filled before any caller can query
        // it; a load failure is logged and the service starts with an empty cache.
        LoadFromDb();
    }

    private void LoadFromDb()
    {
        try
        {
            // Stored statuses are ints and are cast straight back to the enum; a duplicate (order,
            // screen) pair in the records simply overwrites, so the last record wins.
            var records = _storage.LoadAllVirtualStatuses();
            foreach (var r in records)
            {
                _cache[(r.OrderId, r.ScreenCode)] = (KitchenOrderProcessingStatus)r.Status;
            }
            PluginContext.Log.Info($"[VirtualStatus] Loaded {records.Count} virtual statuses from DB");
        }
        catch (Exception ex)
        {
            PluginContext.Log.Error($"[VirtualStatus] Failed to load from DB: {ex}");
        }
    }

    /// <summary>
    /// Получить виртуальный статус для заказа на экране.
    /// Возвращает null, если виртуальный статус не установлен.
    /// </summary>
    public KitchenOrderProcessingStatus? GetVirtualStatus(Guid orderId, string screenCode)
    {
        // Null means "never initialized for this screen", which InitializeIfNeeded and the sync
        // methods treat as "not tracked" rather than as a status.
        return _cache.TryGetValue((orderId, screenCode), out var status) ? status : null;
    }

    /// <summary>
    /// Установить виртуальный статус для заказа на экране.
    /// </summary>
    public void SetVirtualStatus(Guid orderId, string screenCode, KitchenOrderProcessingStatus status)
    {
        // The cache is written before storage, so readers see the new status immediately; if the
        // upsert throws, the error is only logged and the cached value stays set.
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
    /// Инициализировать виртуальный статус при первом показе заказа на экране.
    /// Устанавливает начальный статус на основе фильтров экрана и реального статуса заказа.
    /// Возвращает null если заказ не нужно показывать на этом экране.
    /// </summary>
    public KitchenOrderProcessingStatus? InitializeIfNeeded(
        Guid orderId,
        string screenCode,
        KitchenOrderProcessingStatus realStatus,
        List<OrderStatusPredicate>? predicates)
    {
        // Уже инициализирован — возвращаем текущий
        if (_cache.TryGetValue((orderId, screenCode), out var cached))
            return cached;

        // A screen without order-status predicates never gets a virtual entry, so its orders are
        // not shown through this path.
        if (predicates == null || !predicates.Any())
            return null;

        // Проверяем: реальный статус точно совпадает с одним из предикатов → ставим его как есть
        if (predicates.Any(p => p.ShowStatus == realStatus))
        {
            // Exact match case: for predicates showing statuses with values 1 and 3 and a real
            // status of 3, the entry starts at 3.
            SetVirtualStatus(orderId, screenCode, realStatus);
            PluginContext.Log.Info($"[VirtualStatus] Init order {orderId} screen {screenCode}: " +
                $"virtual={realStatus} (matches real)");
            return realStatus;
        }

        // Проверяем: реальный статус выше максимального предиката → заказ уже завершён, показывать не нужно
        var maxPredicate = predicates.Max(p => (int)p.ShowStatus);
        // Comparison is on the enum's integer values: with predicates at 1 and 3, a real status of
        // 4 is past every stage of this screen, so no entry is created and null is returned; a
        // later call repeats the same check because nothing was cached.
        if ((int)realStatus > maxPredicate)
        {
            PluginContext.Log.Info($"[VirtualStatus] Init order {orderId} screen {screenCode}: " +
                $"order already completed (real={realStatus}), not displaying");
            return null;
        }

        // Иначе: ставим первый предикат (начальный статус для этого экрана)
        var initialStatus = predicates.First().ShowStatus;
        // Fallback case: with predicates at 1 and 3 and a real status of 2, there is no exact
        // match and 2 is not above 3, so the entry starts at the first predicate in list order
        // (1), which is not necessarily the lowest value.
        SetVirtualStatus(orderId, screenCode, initialStatus);
        PluginContext.Log.Info($"[VirtualStatus] Init order {orderId} screen {screenCode}: " +
            $"virtual={initialStatus} (fallback, real={realStatus})");
        return initialStatus;
    }

    /// <summary>
    /// Удалить виртуальный статус (например, когда заказ полностью закрыт/отменён).
    /// </summary>
    public void RemoveVirtualStatus(Guid orderId, string screenCode)
    {
        // Removal from the cache happens even if the storage delete later fails, so the entry can
        // reappear only after a restart reloads it from the database.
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
    /// Удалить все виртуальные статусы для заказов, которых больше нет в iiko.
    /// </summary>
    public void ClearRemovedOrders(HashSet<Guid> existingOrderIds)
    {
        // Keys are copied to a list first so the cache is not modified while being enumerated.
        var toRemove = _cache.Keys
            .Where(k => !existingOrderIds.Contains(k.OrderId))
            .ToList();

        foreach (var key in toRemove)
        {
            _cache.TryRemove(key, out _);
        }

        if (toRemove.Any())
        {
            try
            {
                // Storage is pruned by the same id set in one call, and only when the cache held
                // something to remove; rows missing from the cache but stale in storage are left
                // until a call that does remove keys.
                _storage.DeleteVirtualStatusesNotIn(existingOrderIds);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[VirtualStatus] Failed to clean removed orders: {ex}");
            }
            PluginContext.Log.Info($"[VirtualStatus] Cleaned {toRemove.Count} statuses for removed orders");
        }
    }

    /// <summary>
    /// Получить все заказы с виртуальными статусами для указанного экрана,
    /// которые нужно синхронизировать с iiko.
    /// Заказ в статусе, у предиката которого есть BumpToStatus, не считается ожидающим синхронизации.
    /// </summary>
    public List<(Guid OrderId, KitchenOrderProcessingStatus VirtualStatus)> GetPendingSyncOrders(
        string screenCode,
        List<OrderStatusPredicate>? predicates)
    {
        // A null predicate list yields an empty result, while an empty list returns every entry of
        // the screen because no predicate can match.
        var result = new List<(Guid, KitchenOrderProcessingStatus)>();
        if (predicates == null) return result;

        foreach (var entry in _cache)
        {
            if (entry.Key.ScreenCode != screenCode) continue;

            var pred = predicates.FirstOrDefault(p => p.ShowStatus == entry.Value);
            // An entry whose status has no matching predicate gets pred null and is still included
            // as pending.
            if (pred?.BumpToStatus.HasValue == true)
                continue;

            result.Add((entry.Key.OrderId, entry.Value));
        }
        return result;
    }

    /// <summary>
    /// Проверить, нужно ли синхронизировать заказ с iiko
    /// и выполнить синхронизацию при необходимости.
    /// </summary>
    public bool TrySyncToIiko(Guid orderId, string screenCode, KdsScreenDto? screen,
        IKitchenOrder kitchenOrder, bool autoComplete = false)
    {
        // Both predicate lists must be present: order predicates decide whether the current status
        // is final, item predicates drive auto-completion.
        if (screen?.OrderStatusPredicates == null || screen?.MainItemPredicates == null)
            return false;

        var virtualStatus = GetVirtualStatus(orderId, screenCode);
        if (virtualStatus == null)
            return false;

        // Если у текущего статуса есть BumpToStatus — это не конечный статус экрана, синхронизировать рано
        var pred = screen.OrderStatusPredicates.FirstOrDefault(p => p.ShowStatus == virtualStatus.Value);
        // Only a status whose predicate has no bump target counts as the screen's final stage; any
        // earlier stage returns false without touching the real order.
        if (pred?.BumpToStatus.HasValue == true)
            return false;

        // Deleted items are ignored throughout, and an order with no live items is never synced.
        var cookingItems = kitchenOrder.Items?.Where(item => !item.Deleted).ToList();
        if (cookingItems == null || !cookingItems.Any())
            return false;

        var allComplete = cookingItems.All(item => item.ProcessingStatus == KitchenOrderItemProcessingStatus.Served);
        if (!allComplete)
        {
            if (autoComplete)
            {
                // Auto-completion may replace kitchenOrder with a freshly fetched instance through
                // the ref parameter, so the status check and the Served call below act on the
                // latest order.
                if (!TryAutoCompleteItems(orderId, ref kitchenOrder, screen.MainItemPredicates))
                    return false;
            }
            else
            {
                return false;
            }
        }

        try
        {
            // The real order is set to Served only if it is not already Served; in both cases the
            // virtual entry is then removed, so a successful sync happens once per screen.
            if (kitchenOrder.ProcessingStatus != KitchenOrderProcessingStatus.Served)
            {
                var itemCount = kitchenOrder.Items?.Count(i => !i.Deleted) ?? 0;
                PluginContext.Log.Info($"[VirtualStatus] SYNC: order {orderId} (#{kitchenOrder.Number}) -> Served " +
                    $"(virtual={virtualStatus}, all {itemCount} items served)");
                PluginContext.Operations.SetKitchenOrderProcessingStatus(kitchenOrder, KitchenOrderProcessingStatus.Served);
            }

            RemoveVirtualStatus(orderId, screenCode);
            PluginContext.Log.Info($"[VirtualStatus] SYNC completed for order {orderId}");
            return true;
        }
        catch (Exception ex)
        {
            // Any failure in setting the status or removing the entry returns false and leaves the
            // entry in place, so a later call can retry.
            PluginContext.Log.Error($"[VirtualStatus] SYNC failed for order {orderId}: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Синхронизировать ручное изменение виртуального статуса в iiko.
    /// Вызывается при ручном bump/back (кнопками на экране).
    /// iiko показывает только ManualStatus — панель обновится корректно.
    /// </summary>
    public void SyncManualStatusToIiko(Guid orderId, IKitchenOrder kitchenOrder, KitchenOrderProcessingStatus virtualStatus)
    {
        try
        {
            // Relies on enum ordering: the real status is only ever moved forward, so a manual
            // "back" on a screen leaves the real order unchanged when it is already at or past the
            // virtual value.
            if (kitchenOrder.ProcessingStatus >= virtualStatus)
            {
                PluginContext.Log.Info($"[DeliverySync] SKIP order {orderId} (#{kitchenOrder.Number}): " +
                    $"real ProcessingStatus={kitchenOrder.ProcessingStatus} >= virtual={virtualStatus}");
                return;
            }

            PluginContext.Log.Info($"[DeliverySync] SYNC order {orderId} (#{kitchenOrder.Number}): " +
                $"ManualStatus {kitchenOrder.ProcessingStatus} -> {virtualStatus}");
            PluginContext.Operations.SetKitchenOrderProcessingStatus(kitchenOrder, virtualStatus);
            PluginContext.Log.Info($"[DeliverySync] SYNC completed for order {orderId} (#{kitchenOrder.Number})");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so callers get no signal that the real order was
            // not updated.
            PluginContext.Log.Error($"[DeliverySync] SYNC failed for order {orderId}: {ex}");
        }
    }

    /// <summary>
    /// Проверить, завершена или отменена доставка, к которой относится заказ.
    /// Если да — перевести виртуальный статус в конечный статус экрана.
    /// </summary>
    /// <returns>true если виртуальный статус был обновлён</returns>
    public bool TryPullForwardFromReal(Guid orderId, string screenCode, IKitchenOrder kitchenOrder,
        List<OrderStatusPredicate>? predicates)
    {
        // A null or empty predicate list, or no virtual entry for this screen, means there is
        // nothing to advance.
        if (predicates == null || !predicates.Any())
            return false;

        var virtualStatus = GetVirtualStatus(orderId, screenCode);
        if (virtualStatus == null)
            return false;

        // Для delivery заказов — проверяем DeliveryStatus
        if (kitchenOrder.BaseOrderId != Guid.Empty)
        {
            try
            {
                var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId) as Brarovo.Front.Api.Data.Orders.IDeliveryOrder;
                if (baseOrder != null)
                {
                    var deliveryStatus = baseOrder.DeliveryStatus;
                    if (deliveryStatus == Brarovo.Front.Api.Data.Brd.DeliveryStatus.Completed ||
                        deliveryStatus == Brarovo.Front.Api.Data.Brd.DeliveryStatus.Cancelled)
                    {
                        // Доставка завершена в iiko — переводим заказ в конечный статус экрана
                        var lastPredicate = predicates.Last();
                        // The terminal stage is taken from the last predicate in list order: its
                        // bump target, converted through the status mapper, if it has one,
                        // otherwise its own shown status.
                        var terminalStatus = lastPredicate.BumpToStatus.HasValue
                            ? _statusMapper.MapToKitchenOrderProcessingStatus(lastPredicate.BumpToStatus.Value)
                            : lastPredicate.ShowStatus;

                        if (virtualStatus != terminalStatus)
                        {
                            PluginContext.Log.Info($"[DeliverySync] PULL-FORWARD order {orderId} (#{kitchenOrder.Number}): " +
                                $"delivery {deliveryStatus}, virtual {virtualStatus} -> {terminalStatus}");
                            SetVirtualStatus(orderId, screenCode, terminalStatus);
                            // Returns true only when the entry actually changed; an entry already
                            // at the terminal status returns false.
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Lookup or mapping failures are logged as warnings and treated as "not updated".
                PluginContext.Log.Warn($"[DeliverySync] Failed to check delivery status for order {orderId}: {ex.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// Распространить статус заказа на другие экраны.
    /// Если заказ перешёл на bumped-экране в статус S, а на другом экране его статус ниже — обновить.
    /// </summary>
    public IReadOnlyList<string> PropagateStatusToOtherScreens(
        Guid orderId,
        string bumpingScreenCode,
        KitchenOrderProcessingStatus newStatus,
        IReadOnlyList<KdsScreenDto> allScreens)
    {
        var updatedScreens = new List<string>();
        // Each screen other than the bumping one is updated at most once, and only screens that
        // already track the order are touched.
        if (allScreens == null) return updatedScreens;

        foreach (var screen in allScreens)
        {
            if (screen.Code == bumpingScreenCode) continue;
            if (!screen.HasOrderStatusPredicates) continue;
            if (screen.OrderStatusPredicates == null || !screen.OrderStatusPredicates.Any()) continue;

            var screenVirtual = GetVirtualStatus(orderId, screen.Code);
            if (screenVirtual == null) continue;
            // Propagation only moves forward: a screen already at or past newStatus is skipped.
            if ((int)screenVirtual >= (int)newStatus) continue;

            // Найти подходящий предикат для newStatus на этом экране
            var screenStatus = screen.OrderStatusPredicates
                .Where(p => p.ShowStatus <= newStatus)
                .OrderByDescending(p => p.ShowStatus)
                .Select(p => (KitchenOrderProcessingStatus?)p.ShowStatus)
                .FirstOrDefault();

            if (screenStatus.HasValue && screenStatus != screenVirtual)
            {
                SetVirtualStatus(orderId, screen.Code, screenStatus.Value);
                PluginContext.Log.Info($"[VirtualStatus] PROPAGATE order {orderId} screen {screen.Code}: " +
                    $"{screenVirtual} to {screenStatus} (bumped on {bumpingScreenCode})");
                updatedScreens.Add(screen.Code);
            }
        }

        return updatedScreens;
    }

    /// <summary>
    /// Автозавершение готовки: продвинуть позиции через цепочку bump-предикатов
    /// до максимума, затем синхронизировать с iiko.
    /// </summary>
    private bool TryAutoCompleteItems(Guid orderId, ref IKitchenOrder kitchenOrder,
        List<MainItemPredicate> predicates)
    {
        // Each round moves every unserved item one bump step, so the limit caps how many chained
        // bump predicates can be walked before giving up.
        const int maxIterations = 10;

        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            var cookingUpdates = new List<(IKitchenOrderCookingItem Item, KitchenOrderItemProcessingStatus NewStatus)>();
            var modifierUpdates = new List<(IKitchenOrderModifierItem Modifier, KitchenOrderItemProcessingStatus NewStatus)>();

            foreach (var item in kitchenOrder.Items.Where(x => !x.Deleted))
            {
                if (item is IKitchenOrderCookingItem cookingItem)
                {
                    if (cookingItem.ProcessingStatus != KitchenOrderItemProcessingStatus.Served)
                    {
                        // The next step depends on the item's kitchen, its current status and
                        // whether it has an estimated cooking start time, because these select
                        // which item predicate applies.
                        var nextStatus = FindNextBumpStatus(cookingItem.Kitchen?.Id, cookingItem.ProcessingStatus, cookingItem.EstimatedCookingBeginTime.HasValue, predicates);
                        if (nextStatus.HasValue)
                            cookingUpdates.Add((cookingItem, nextStatus.Value));
                    }
                }

                // Separate modifiers carry their own processing status and are bumped alongside
                // their parent item, even when the parent itself is already served.
                var modifiers = GetSeparateModifiers(item);
                if (modifiers != null)
                {
                    foreach (var modifier in modifiers)
                    {
                        if (modifier.ProcessingStatus != KitchenOrderItemProcessingStatus.Served)
                        {
                            var nextStatus = FindNextBumpStatus(modifier.Kitchen?.Id, modifier.ProcessingStatus, modifier.EstimatedCookingBeginTime.HasValue, predicates);
                            if (nextStatus.HasValue)
                                modifierUpdates.Add((modifier, nextStatus.Value));
                        }
                    }
                }
            }

            // Stops early when no item has a further bump target, for example when a needed step
            // has no predicate; the final all-served check then decides the result.
            if (!cookingUpdates.Any() && !modifierUpdates.Any())
                break;

            // Items moving to the same target status are grouped so each target needs one
            // status-change call.
            var cookingGroups = cookingUpdates
                .GroupBy(x => x.NewStatus)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(x => x.Item).ToList()
                );

            var modifierGroups = modifierUpdates
                .GroupBy(x => x.NewStatus)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(x => x.Modifier).ToList()
                );

            try
            {
                foreach (var kvp in cookingGroups)
                {
                    PluginContext.Log.Info($"[VirtualStatus] AUTO-COMPLETE: order {orderId}, " +
                        $"bumping {kvp.Value.Count} items to {kvp.Key}");
                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                        kitchenOrder, kvp.Value, new List<IKitchenOrderModifierItem>(), kvp.Key);
                }

                // After cooking items change, the order is fetched again and the collected
                // modifier objects are swapped for the fresh order's instances before modifiers
                // are bumped, so those calls run against the updated order.
                if (cookingGroups.Any() && modifierGroups.Any())
                {
                    kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                    // A vanished order ends auto-completion with false, which also stops the sync.
                    if (kitchenOrder == null)
                        return false;
                    RefreshModifierReferences(kitchenOrder, modifierGroups);
                }

                foreach (var kvp in modifierGroups)
                {
                    PluginContext.Log.Info($"[VirtualStatus] AUTO-COMPLETE: order {orderId}, " +
                        $"bumping {kvp.Value.Count} modifiers to {kvp.Key}");
                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                        kitchenOrder, new List<IKitchenOrderCookingItem>(), kvp.Value, kvp.Key);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[VirtualStatus] AUTO-COMPLETE failed for order {orderId}: {ex.Message}");
                return false;
            }

            // Re-fetched after every round so the next round computes bump steps from the statuses
            // the operations actually produced.
            kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
            if (kitchenOrder == null)
                return false;
        }

        // Success requires every live item, not modifiers, to be Served; a null item list counts
        // as not served.
        var allServed = kitchenOrder.Items?.Where(x => !x.Deleted)
            .All(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Served) == true;

        if (!allServed)
        {
            PluginContext.Log.Warn($"[VirtualStatus] AUTO-COMPLETE: order {orderId} not completed after {maxIterations} iterations. " +
                $"Some items may still be waiting for cook.");
        }

        return allServed;
    }

    private static KitchenOrderItemProcessingStatus? FindNextBumpStatus(
        Guid? kitchenId,
        KitchenOrderItemProcessingStatus currentStatus,
        bool hasEstimatedCookingBeginTime,
        List<MainItemPredicate> predicates)
    {
        // Items without a kitchen cannot match any production-place predicate and are never
        // auto-bumped.
        if (!kitchenId.HasValue) return null;

        var kdsStatus = currentStatus.MapToWebKitchenStatusInt(hasEstimatedCookingBeginTime);

        // The first predicate in list order for this production place and mapped status wins; a
        // missing predicate or one with no bump target means the item stays where it is.
        var predicate = predicates.FirstOrDefault(p =>
            p.ProductionPlace == kitchenId.Value &&
            (int)p.ShowStatus == kdsStatus);

        if (predicate?.BumpToStatus == null)
            return null;

        return predicate.BumpToStatus.Value.MapToProcessingStatus();
    }

    /// <summary>
    /// Product items supply their own modifiers and compound items their common modifiers; any
    /// other item type yields null, and only modifiers that are not deleted and marked separate are
    /// returned.
    /// </summary>
    private static List<IKitchenOrderModifierItem>? GetSeparateModifiers(object item)
    {
        IReadOnlyList<IKitchenOrderModifierItem>? modifiers = null;
        if (item is IKitchenOrderProductItem productItem)
            modifiers = productItem.Modifiers;
        else if (item is IKitchenOrderCompoundItem compoundItem)
            modifiers = compoundItem.CommonModifiers;

        if (modifiers == null)
            return null;

        return modifiers
            .Where(m => !m.Deleted && m.IsSeparate)
            .ToList();
    }

    private static void RefreshModifierReferences(
        IKitchenOrder freshOrder,
        Dictionary<KitchenOrderItemProcessingStatus, List<IKitchenOrderModifierItem>> modifierGroups)
    {
        // Indexes the fresh order's modifiers by id, including deleted ones, and later entries
        // with the same id overwrite earlier ones.
        var freshModifiers = new Dictionary<Guid, IKitchenOrderModifierItem>();

        foreach (var item in freshOrder.Items)
        {
            IReadOnlyList<IKitchenOrderModifierItem>? modifiers = null;
            if (item is IKitchenOrderProductItem productItem)
                modifiers = productItem.Modifiers;
            else if (item is IKitchenOrderCompoundItem compoundItem)
                modifiers = compoundItem.CommonModifiers;

            if (modifiers != null)
            {
                foreach (var m in modifiers)
                    freshModifiers[m.Id] = m;
            }
        }

        foreach (var kvp in modifierGroups)
        {
            for (int i = 0; i < kvp.Value.Count; i++)
            {
                // Lists in the group dictionary are rewritten in place; a modifier whose id is not
                // found in the fresh order keeps its old reference.
                if (freshModifiers.TryGetValue(kvp.Value[i].Id, out var fresh))
                    kvp.Value[i] = fresh;
            }
        }
    }
}
