/*
 * Keeps a cache of rendered kitchen orders for each web kitchen display screen and sends connected
 * SignalR clients the codes of screens whose cache changed. UpdateFull rebuilds every screen from
 * all kitchen orders. UpdateBatch, UpdateFast and UpdateScreen start from a screen's existing
 * cache entry and re-render only the given orders, so they do nothing for a screen until a full
 * update has filled its cache. Each pass holds one shared lock and reads the bump records, the
 * settings and the packed-status flag. It then takes each order through projection, status
 * recalculation, item skipping and the screen's filter. A screen's entry is replaced and its
 * Version raised by one only when the new result differs from the cached one, judged by JSON or,
 * on removal in UpdateFast, by order count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.DigitalSignage.Hubs;
using Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Storage;
using iikoTransport.Utils;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.DigitalSignage.Services;

[PublicAPI]
public class ScreenUpdateService
{
    /// <summary>
    /// Latest rendered orders per screen, keyed by screen code. Each update raises the entry's
    /// Version by one when that screen's orders change, and UpdateScreen edits the stored instance
    /// in place rather than replacing it.
    /// </summary>
    public ConcurrentDictionary<string, WebKDSScreen> CachedOrders { get; }

    /// <summary>
    /// All four update methods take this lock, so their reads and replacements of CachedOrders
    /// entries never interleave. The manual status reset also runs inside it.
    /// </summary>
    private readonly object _updateLock = new();
    private readonly IHubContext<WebKDSScreenHub, IWebKDSScreenHubClient> _hubContext;
    private readonly OrderFactory _orderFactory;
    private readonly ScreenRenderService _screenRenderService;
    private readonly OrderBumpStorageManager _orderBumpStorage;
    private readonly ItemBumpStorageManager _itemBumpStorage;
    private readonly IOrderFilterService _orderFilterService;
    private readonly IScreenSelectionService _screenSelectionService;
    private readonly SettingsService _settingsService;
    private readonly PerformanceLoggingService _performanceLoggingService;
    private readonly RestaurantCacheService _restaurantCache;

    public ScreenUpdateService(IHubContext<WebKDSScreenHub, IWebKDSScreenHubClient> hubContext,
        OrderFactory orderFactory, ScreenRenderService screenRenderService, OrderBumpStorageManager orderBumpStorage,
        ItemBumpStorageManager itemBumpStorage, SettingsService settingsService, PerformanceLoggingService performanceLoggingService,
        RestaurantCacheService restaurantCache, IOrderFilterService orderFilterService,
        IScreenSelectionService screenSelectionService)
    {
        _hubContext = hubContext ?? throw new ArgumentNullException(nameof(hubContext));
        _orderFactory = orderFactory ?? throw new ArgumentNullException(nameof(orderFactory));
        _screenRenderService = screenRenderService ?? throw new ArgumentNullException(nameof(screenRenderService));
        _orderBumpStorage = orderBumpStorage ?? throw new ArgumentNullException(nameof(orderBumpStorage));
        _itemBumpStorage = itemBumpStorage ?? throw new ArgumentNullException(nameof(itemBumpStorage));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _performanceLoggingService = performanceLoggingService ?? throw new ArgumentNullException(nameof(performanceLoggingService));
        _restaurantCache = restaurantCache ?? throw new ArgumentNullException(nameof(restaurantCache));
        _orderFilterService = orderFilterService;
        _screenSelectionService = screenSelectionService;

        CachedOrders = new ConcurrentDictionary<string, WebKDSScreen>();
    }

    /// <summary>
    /// Rebuilds every screen's order list from the current kitchen orders. It is the only method
    /// here that creates a cache entry for a screen that has none. eventName is used only in the
    /// log message, but null is rejected.
    /// </summary>
    public void UpdateFull(string eventName)
    {
        if (eventName == null) throw new ArgumentNullException(nameof(eventName));

        lock (_updateLock)
        {
            // The full order list is read once and passed to CreateKitchenOrder for every kitchen
            // order; the other update methods pass null there.
            var orders = PluginContext.Operations.GetOrders(false, false);

            var kitchenOrders = PluginContext.Operations.GetKitchenOrders(false);

            // Orders whose non-deleted items are all served get their manual status cleared first.
            // If any was cleared, the kitchen orders are fetched again so the rendering below sees
            // the new statuses rather than the earlier snapshot.
            if (HasAnyIndependentStatusScreen())
            {
                var anyReset = false;
                foreach (var ko in kitchenOrders)
                {
                    if (ResetManualStatusIfAllItemsServed(ko))
                        anyReset = true;
                }

                if (anyReset)
                    kitchenOrders = PluginContext.Operations.GetKitchenOrders(false);
            }

            // Bump records are read once per pass and split per screen below, so an order bumped
            // on one screen stays visible on the others.
            var skipOrders = _orderBumpStorage?.GetData() ?? new List<BumpOrderRecord>();
            var skipItems = _itemBumpStorage?.GetData() ?? new List<BumpItemRecord>();
            var cachedScreenSettings = _settingsService.GetCached();
            var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;
            var screenUpdated = new List<string>();

            // If no settings are cached, no screen is processed and the pass ends with the "Skip
            // update" log.
            cachedScreenSettings?.Screens.ForEach(screen =>
            {
                // A screen flagged Updating keeps its previous cache entry untouched during this
                // pass.
                if (screen.Updating) return;

                var screenFilterSettings = _screenSelectionService.GetFilterByCode(screen.Code);

                var screenSkipOrders = skipOrders
                    .Where(x => x.ScreenCode == screen.Code)
                    .ToList();

                var screenSkipItems = skipItems
                    .Where(x => x.ScreenCode == screen.Code)
                    .ToList();

                // Bumped orders are excluded before projection. Projection may return null, and
                // those results and orders with no items are dropped.
                var srcOrders = kitchenOrders
                    .Where(kitchenOder =>
                        screenSkipOrders.All(x => x.OrderId != kitchenOder.Id))
                    .Select(kitchenOrder =>
                    {
                        var orderData = _orderFactory.CreateKitchenOrder(kitchenOrder, orders, screen, cachedPackedStatus);
                        var kdsOrder = _screenRenderService.ProjectOrderForScreen(orderData, screen);
                        if (kdsOrder != null)
                            _orderFactory.RecalculateOrderStatus(kdsOrder, screen, null);
                        return kdsOrder;
                    })
                    .Where(x => x?.Items != null && x.Items.Length > 0)
                    .ToList();

                // Skipping bumped items can remove items after the first status recalculation,
                // which is why status is recalculated after filtering and empty orders are removed
                // at the end.
                srcOrders.ForEach(x => _screenRenderService.ApplySkipItemsFilter(x, screenSkipItems));

                srcOrders = _orderFilterService.Apply(
                    srcOrders,
                    screenFilterSettings,
                    null,
                    o => o.OrderServiceType,
                    o => o.OriginName,
                    includeAccountingOrders: false,
                    settings: screen
                ).ToList();

                // Recalculate order status after filtering
                srcOrders.ForEach(order =>
                    _orderFactory.RecalculateOrderStatus(order, screen, null));

                // An order left with no items is not shown. For example, an order whose two items
                // were both bumped on this screen drops out here.
                srcOrders = srcOrders.Where(x => x.Items.Any()).ToList();

                var newCachedOrder = new WebKDSScreen {Orders = srcOrders};
                var oldCachedOrder = CachedOrders.TryGetValue(screen.Code);
                if (oldCachedOrder != null)
                {
                    // The old Version is copied first so the JSON comparison below is decided by
                    // the orders and not by the version number.
                    newCachedOrder.Version = oldCachedOrder.Version;

                    if (newCachedOrder.ToJson() != oldCachedOrder.ToJson())
                    {
                        // Example: an entry at Version 4 whose orders changed is stored as Version
                        // 5, and its screen code is queued for notification.
                        newCachedOrder.Version = oldCachedOrder.Version + 1;
                        screenUpdated.Add(screen.Code);
                        CachedOrders.AddOrUpdate(screen.Code, newCachedOrder);
                    }
                    else
                    {
                        PluginContext.Log.Info($"Skip update {screen.Code} ({screen.Name}). Nothing changed {newCachedOrder.Orders.Count}");
                    }
                }
                else
                {
                    // A screen's first entry starts at Version 1 and is reported as updated even
                    // when it holds no orders.
                    newCachedOrder.Version = 1;
                    PluginContext.Log.Info($"Init screen {screen.Code} ({screen.Name}). Save orders {newCachedOrder.Orders.Count}");
                    screenUpdated.Add(screen.Code);
                    CachedOrders.AddOrUpdate(screen.Code, newCachedOrder);
                }
            });

            // All changed screens go out in one message to every connected client; nothing is sent
            // when no screen changed.
            if (screenUpdated.Any())
            {
                _hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
                PluginContext.Log.Info($"UpdateFull by {eventName} for screens {string.Join(", ", screenUpdated)}");
                _performanceLoggingService.TryLogPerformance("UpdateFull");
            }
            else
                PluginContext.Log.Info("Skip update");
        }
    }

    /// <summary>
    /// Оптимизированное batch-обновление: обновляет CachedOrders для конкретных затронутых заказов.
    /// Вместо полного рендера всех заказов — только изменённые, остальные берутся из кеша.
    /// Экранам отправляется только список кодов, экран фетчит полноценные данные.
    /// </summary>
    public void UpdateBatch(string eventName, HashSet<Guid> changedOrderIds)
    {
        // A null or empty set returns before the lock is taken, so nothing is logged or sent.
        if (changedOrderIds == null || changedOrderIds.Count == 0)
            return;

        lock (_updateLock)
        {
            // Pre-fetch skip records
            var skipOrders = _orderBumpStorage?.GetData() ?? new List<BumpOrderRecord>();
            var skipItems = _itemBumpStorage?.GetData() ?? new List<BumpItemRecord>();

            var cachedScreenSettings = _settingsService.GetCached();
            var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;
            var screenUpdated = new List<string>();

            var hasIndependentScreen = HasAnyIndependentStatusScreen();
            // Each changed id is looked up once for all screens. Orders that are not found are
            // stored as null, so every id in the set has a key and the lookup inside the screen
            // loop cannot miss.
            var changedKitchenOrders = new Dictionary<Guid, Data.Kitchen.IKitchenOrder>();
            foreach (var orderId in changedOrderIds)
            {
                var ko = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                // The manual status reset runs once per order, before any screen is rendered, and
                // a reset order is fetched again so it carries its new status.
                if (ko != null && hasIndependentScreen && ResetManualStatusIfAllItemsServed(ko))
                    ko = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                changedKitchenOrders[orderId] = ko;
            }

            cachedScreenSettings?.Screens.ForEach(screen =>
            {
                if (screen.Updating) return;

                // Получаем кешированные заказы (из предыдущего рендера)
                if (!CachedOrders.TryGetValue(screen.Code, out var cached))
                {
                    // Batch updates never create entries, so a screen without one must first go
                    // through UpdateFull.
                    PluginContext.Log.Info($"Cache empty for screen {screen.Code}, skipping batch update");
                    return;
                }

                // Skip records для этого экрана
                var screenSkipOrders = skipOrders
                    .Where(x => x.ScreenCode == screen.Code)
                    .ToList();

                var screenSkipItems = skipItems
                    .Where(x => x.ScreenCode == screen.Code)
                    .ToList();

                var screenFilterSettings = _screenSelectionService.GetFilterByCode(screen.Code);

                // Начинаем с кешированных заказов, исключая затронутые
                var orders = cached.Orders
                    .Where(cachedOrder => !changedOrderIds.Contains(cachedOrder.Id))
                    .ToList();

                // Пересчитываем только затронутые заказы
                foreach (var orderId in changedOrderIds)
                {
                    // The bumped check and the null check both leave the order out, so an order
                    // that was cached simply drops from this screen's list.
                    var kitchenOrder = changedKitchenOrders[orderId];

                    // Skip bumped orders
                    var isBumped = screenSkipOrders.Any(x => x.OrderId == orderId);
                    if (isBumped) continue;

                    // Заказ мог быть удалён или потерять статус
                    if (kitchenOrder == null) continue;

                    // A changed order is projected and recalculated, then has bumped items removed
                    // and is recalculated again so its status reflects only the items that remain.
                    var orderData = _orderFactory.CreateKitchenOrder(kitchenOrder, null, screen, cachedPackedStatus);
                    var kdsOrder = _screenRenderService.ProjectOrderForScreen(orderData, screen);
                    if (kdsOrder != null)
                    {
                        _orderFactory.RecalculateOrderStatus(kdsOrder, screen, null);
                        _screenRenderService.ApplySkipItemsFilter(kdsOrder, screenSkipItems);
                        _orderFactory.RecalculateOrderStatus(kdsOrder, screen, null);
                    }

                    // Changed orders that survive are appended after the unchanged cached ones.
                    if (kdsOrder?.Items != null && kdsOrder.Items.Any())
                        orders.Add(kdsOrder);
                }

                // Применяем фильтр ко всем заказам (кеш + новые)
                orders = _orderFilterService.Apply(
                    orders,
                    screenFilterSettings,
                    null,
                    o => o.OrderServiceType,
                    o => o.OriginName,
                    includeAccountingOrders: false,
                    settings: screen
                ).ToList();

                // Убираем пустые заказы
                orders = orders.Where(order => order.Items.Any()).ToList();

                // Version is copied from the cached entry so the comparison turns on the orders. A
                // change raises it by one, while an unchanged result leaves the old entry in
                // place.
                var newOrder = new WebKDSScreen { Orders = orders, Version = cached.Version };

                if (newOrder.ToJson() != cached.ToJson())
                {
                    newOrder.Version = cached.Version + 1;
                    CachedOrders.AddOrUpdate(screen.Code, newOrder);
                    screenUpdated.Add(screen.Code);
                }
            });

            if (screenUpdated.Any())
            {
                // Маленькое сообщение — экраны фетчат полные данные
                _hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
                PluginContext.Log.Info($"UpdateBatch by {eventName} for {changedOrderIds.Count} orders, screens: {string.Join(", ", screenUpdated)}");
                _performanceLoggingService.TryLogPerformance("UpdateBatch");
            }
            else
            {
                PluginContext.Log.Info($"UpdateBatch: no changes for {changedOrderIds.Count} orders");
            }
        }
    }

    /// <summary>
    /// Быстрое обновление одного заказа: обновляет только CachedOrders для конкретного kitchenOrderId.
    /// Вместо полного рендера всех заказов — только затронутый заказ.
    /// </summary>
    public void UpdateFast(string eventName, Guid changedKitchenOrderId)
    {
        // A fully served order has its manual status reset once, before the screen loop, and is
        // re-read if the reset went through.
        lock (_updateLock)
        {
            var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(changedKitchenOrderId);
            if (kitchenOrder != null && HasAnyIndependentStatusScreen() && ResetManualStatusIfAllItemsServed(kitchenOrder))
                kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(changedKitchenOrderId);

            var skipOrders = _orderBumpStorage?.GetData() ?? new List<BumpOrderRecord>();
            var skipItems = _itemBumpStorage?.GetData() ?? new List<BumpItemRecord>();
            var cachedScreenSettings = _settingsService.GetCached();
            var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;
            var screenUpdated = new List<string>();

            cachedScreenSettings?.Screens.ForEach(screen =>
            {
                if (screen.Updating) return;

                // As in UpdateBatch, a screen with no cache entry is skipped.
                if (!CachedOrders.TryGetValue(screen.Code, out var cached))
                {
                    PluginContext.Log.Info($"Cache empty for screen {screen.Code}, skipping fast update");
                    return;
                }

                var screenSkipOrders = skipOrders
                    .Where(x => x.ScreenCode == screen.Code)
                    .ToList();

                var screenSkipItems = skipItems
                    .Where(x => x.ScreenCode == screen.Code)
                    .ToList();

                var screenFilterSettings = _screenSelectionService.GetFilterByCode(screen.Code);
                // Computed per screen, because bump records are kept per screen code.
                var isBumped = screenSkipOrders.Any(x => x.OrderId == changedKitchenOrderId);

                // Исключаем затронутый заказ из кеша, чтобы заменить его свежей версией
                var orders = cached.Orders
                    .Where(o => o.Id != changedKitchenOrderId)
                    .ToList();

                // A bumped or vanished order is only removed, and the entry changes only if the
                // order was cached, judged by count. With 7 cached orders including it, 6 remain
                // and Version rises by one; if it was not cached, nothing is stored.
                if (isBumped || kitchenOrder == null)
                {
                    // Заказ удалён или доставлен — обновляем только если кеш изменился
                    if (orders.Count != cached.Orders.Count)
                    {
                        var newOrder = new WebKDSScreen { Orders = orders, Version = cached.Version + 1 };
                        CachedOrders.AddOrUpdate(screen.Code, newOrder);
                        screenUpdated.Add(screen.Code);
                        PluginContext.Log.Info($"Order {changedKitchenOrderId} removed from screen {screen.Code}");
                    }
                    return;
                }

                // Пересчитываем один заказ
                var orderData = _orderFactory.CreateKitchenOrder(kitchenOrder, null, screen, cachedPackedStatus);
                var kdsOrder = _screenRenderService.ProjectOrderForScreen(orderData, screen);
                if (kdsOrder != null)
                {
                    _orderFactory.RecalculateOrderStatus(kdsOrder, screen, null);
                }
                if (kdsOrder?.Items != null && kdsOrder.Items.Length > 0)
                {
                    // The filter runs on this single order only; the remaining cached orders are
                    // not filtered again here, unlike in UpdateBatch.
                    var filtered = _orderFilterService.Apply(
                        new List<KitchenOrder> { kdsOrder },
                        screenFilterSettings,
                        null,
                        o => o.OrderServiceType,
                        o => o.OriginName,
                        includeAccountingOrders: false,
                        settings: screen
                    ).ToList();

                    // In this method item skipping runs after filtering, and status is
                    // recalculated afterwards so it matches the remaining items. An order left
                    // empty is not added.
                    if (filtered.Count > 0)
                    {
                        kdsOrder = filtered[0];
                        _orderFactory.RecalculateOrderStatus(kdsOrder, screen, null);
                        _screenRenderService.ApplySkipItemsFilter(kdsOrder, screenSkipItems);
                        _orderFactory.RecalculateOrderStatus(kdsOrder, screen, null);
                        if (kdsOrder.Items.Any())
                            orders.Add(kdsOrder);
                    }
                }

                // The same JSON comparison as in UpdateBatch. A changed order that fails
                // projection or the filter is simply absent from the list, which counts as a
                // change if it was cached.
                var newCachedOrder = new WebKDSScreen { Orders = orders, Version = cached.Version };

                if (newCachedOrder.ToJson() != cached.ToJson())
                {
                    newCachedOrder.Version = cached.Version + 1;
                    CachedOrders.AddOrUpdate(screen.Code, newCachedOrder);
                    screenUpdated.Add(screen.Code);
                }
            });

            if (screenUpdated.Any())
            {
                _hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
                PluginContext.Log.Info($"UpdateFast by {eventName} for order {changedKitchenOrderId}, screens: {string.Join(", ", screenUpdated)}");
                _performanceLoggingService.TryLogPerformance("UpdateFast");
            }
            else
            {
                PluginContext.Log.Info($"UpdateFast: no changes for order {changedKitchenOrderId}");
            }
        }
    }

    /// <summary>
    /// Re-renders one kitchen order on all screens, or only on the screen whose code equals
    /// screenCode when one is given; a code that matches no screen updates nothing.
    /// </summary>
    public void UpdateScreen(string eventName, Guid kitchenOrderId, string screenCode = null)
    {
        if (eventName == null) throw new ArgumentNullException(nameof(eventName));

        lock (_updateLock)
        {
            var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(kitchenOrderId);
            // An order that can no longer be found returns at once, leaving every cache entry,
            // including any cached copy of it, unchanged. No manual status reset is done here.
            if (kitchenOrder == null) return;

            var skipOrders = _orderBumpStorage?.GetData() ?? new List<BumpOrderRecord>();
            var skipItems = _itemBumpStorage?.GetData() ?? new List<BumpItemRecord>();
            var cachedScreenSettings = _settingsService.GetCached();
            var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;
            var screenUpdated = new List<string>();

            cachedScreenSettings?.Screens
                .Where(x => screenCode == null || screenCode == x.Code)
                .ToList()
                .ForEach(screen =>
                {
                    if (screen.Updating) return;

                    // Skip records for this screen
                    var screenSkipOrders = skipOrders
                        .Where(x => x.ScreenCode == screen.Code)
                        .ToList();

                    var screenSkipItems = skipItems
                        .Where(x => x.ScreenCode == screen.Code)
                        .ToList();

                    // A screen without a cache entry is skipped after its bump records have been
                    // split out.
                    if (!CachedOrders.TryGetValue(screen.Code, out var cached))
                        return;

                    // orders is the cached list itself, not a copy, so the edits below change the
                    // stored entry directly. The JSON is therefore captured before any edit so
                    // there is something to compare against.
                    var orders = cached.Orders;
                    var index = orders.FindIndex(x => x.Id == kitchenOrderId);
                    var oldOrdersJson = cached.ToJson();

                    // A bumped order is removed if present; no other order on the screen is
                    // re-rendered in this branch.
                    if (screenSkipOrders.Any(x => x.OrderId == kitchenOrder.Id))
                    {
                        if (index >= 0)
                        {
                            orders.RemoveAt(index);
                            cached.Orders = orders;
                            if (cached.ToJson() != oldOrdersJson)
                            {
                                screenUpdated.Add(screen.Code);
                                cached.Version++;
                                CachedOrders.AddOrUpdate(screen.Code, cached);
                            }
                        }
                    }
                    else
                    {
                        var orderData = _orderFactory.CreateKitchenOrder(kitchenOrder, null, screen, cachedPackedStatus);
                        orderData = _screenRenderService.ProjectOrderForScreen(orderData, screen);

                        if (orderData != null)
                        {
                            _orderFactory.RecalculateOrderStatus(orderData, screen, null);
                        }

                        // There are four cases. Present and non-empty replaces the order in place,
                        // keeping its position. Absent and non-empty is appended. Present but null
                        // or empty is removed. Absent and empty changes nothing.
                        if (index >= 0 && orderData?.Items != null && orderData.Items.Length > 0)
                        {
                            orders[index] = orderData;
                        }
                        else if (index < 0 && orderData?.Items != null && orderData.Items.Length > 0)
                        {
                            orders.Add(orderData);
                        }
                        else if(index >= 0)
                        {
                            orders.RemoveAt(index);
                        }

                        var screenFilterSettings = _screenSelectionService.GetFilterByCode(screen.Code);
                        // Filtering, recalculation and item skipping then run over the whole list,
                        // cached orders included, and Apply's result replaces the list.
                        orders = _orderFilterService.Apply(
                            orders,
                            screenFilterSettings,
                            null,
                            o => o.OrderServiceType,
                            o => o.OriginName,
                            includeAccountingOrders: false,
                            settings: screen
                        ).ToList();

                        orders.ForEach(order => _orderFactory.RecalculateOrderStatus(order, screen, null));

                        // Each order has bumped items removed and is then recalculated, so its
                        // status reflects only the items left.
                        orders.ForEach(order =>
                        {
                            _screenRenderService.ApplySkipItemsFilter(order, screenSkipItems);
                            _orderFactory.RecalculateOrderStatus(order, screen, null);
                        });

                        orders = orders.Where(order => order.Items.Any()).ToList();

                        // Filtering produced a new list, so it is stored back on the cached
                        // instance. Version rises by one only if the JSON differs from the
                        // snapshot taken before the edits.
                        cached.Orders = orders;

                        if (cached.ToJson() != oldOrdersJson)
                        {
                            screenUpdated.Add(screen.Code);
                            cached.Version++;
                            CachedOrders.AddOrUpdate(screen.Code, cached);
                        }
                    }
                });

            if (screenUpdated.Any())
            {
                _hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
                PluginContext.Log.Info($"UpdateScreen by {eventName} for screens {string.Join(", ", screenUpdated)}");
                _performanceLoggingService.TryLogPerformance("UpdateScreen");
            }
            else
                PluginContext.Log.Info("Skip update");
        }
    }

    /// <summary>
    /// True only when settings are cached and at least one screen has HasOrderStatusPredicates.
    /// Missing settings or a missing screen list give false, which skips the manual status reset.
    /// </summary>
    private bool HasAnyIndependentStatusScreen()
    {
        return _settingsService.GetCached()?.Screens?.Any(s => s.HasOrderStatusPredicates) == true;
    }

    /// <summary>
    /// Clears a kitchen order's manual processing status when every non-deleted item is served but
    /// the order itself is not Served. Returns true only when that call succeeded, and callers then
    /// re-read the order.
    /// </summary>
    private static bool ResetManualStatusIfAllItemsServed(Data.Kitchen.IKitchenOrder kitchenOrder)
    {
        if (kitchenOrder == null) return false;
        if (kitchenOrder.ProcessingStatus == Data.Kitchen.KitchenOrderProcessingStatus.Served)
            return false;

        // Deleted items are ignored. With three items, one deleted and two served, the order
        // qualifies; an order with no non-deleted items never does.
        var items = kitchenOrder.Items?
            .Where(item => !item.Deleted)
            .ToList();

        if (items == null || items.Count == 0) return false;
        if (!items.All(item => item.ProcessingStatus == Data.Kitchen.KitchenOrderItemProcessingStatus.Served))
            return false;

        // A failure is logged as a warning and reported as false, so the caller keeps its current
        // snapshot and the update continues.
        try
        {
            // null = reset to automatic calculation
            PluginContext.Log.Info($"[ManualStatusSync] Resetting ManualStatus for order #{kitchenOrder.Number} (was {kitchenOrder.ProcessingStatus})");
            PluginContext.Operations.SetKitchenOrderProcessingStatus(kitchenOrder, null);
            return true;
        }
        catch (Exception ex)
        {
            PluginContext.Log.Warn($"[ManualStatusSync] Failed to reset ManualStatus for order #{kitchenOrder.Number}: {ex.Message}");
            return false;
        }
    }
}
