/*
 * Rebuilds the per-screen order lists of a kitchen display and tells SignalR clients which screens
 * changed. Each update path reads the hidden orders and items, the settings and the packed-status
 * flag, then runs kitchen orders through the balancer. For each screen it then builds orders with
 * the factory, assigns a virtual status, projects the orders, drops items balanced to other
 * queues, hides items, applies the order filter and keeps only orders that pass the keep rule. The
 * result is stored in CachedOrders, and its version rises only when its JSON differs from the
 * previous one. Only UpdateFull creates cache entries; the other paths skip screens that have
 * none. All paths share one lock, and the full, batch and (for an existing order) fast paths end
 * by replaying pending virtual status syncs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using iikoTransport.Utils;
using JetBrains.Annotations;
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Hubs;
using Brarovo.Front.Api.WebKDS.Hubs.Interfaces;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services.Balancing;
using Brarovo.Front.Api.WebKDS.Storage;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.WebKDS.Services;

/// <summary>
/// Keeps one cached WebKDSScreen per screen code and rewrites it inside the update lock whenever a
/// path detects a change.
/// </summary>
public class ScreenUpdateService : IScreenUpdateService
{
  /// <summary>
  /// Used only to broadcast the list of changed screen codes; the orders themselves are not sent
  /// through it.
  /// </summary>
  private readonly IHubContext<WebKDSScreenHub, IWebKDSScreenHubClient> _hubContext;
  
  private readonly IOrderFactory _orderFactory;
  private readonly IScreenRenderService _screenRenderService;
  private readonly IOrderBumpStorageManager _orderBumpStorage;
  private readonly IItemBumpStorageManager _itemBumpStorage;
  private readonly IOrderFilterService _orderFilterService;
  private readonly IScreenSelectionService _screenSelectionService;
  private readonly ISettingsService _settingsService;
  private readonly IRestaurantCacheService _restaurantCache;
  /// <summary>
  /// ProcessOrder is fed each kitchen order a path loads, and GetAssignedQueueCodes later decides
  /// which items each screen keeps.
  /// </summary>
  private readonly OrderBalancerService _balancerService;
  /// <summary>
  /// Holds virtual statuses per order and screen. They are initialized while orders are built,
  /// removed when an order is unbumped or disappears, and pushed back in
  /// CheckPendingVirtualStatusSyncs.
  /// </summary>
  private readonly VirtualStatusService _virtualStatusService;
  /// <summary>
  /// Decides whether a screen may receive orders it is not already showing; inactive screens only
  /// get updates to orders they already display.
  /// </summary>
  private readonly IScreenActivityService _screenActivityService;

  /// <summary>
  /// Keyed by screen code. It is a concurrent dictionary so it can be read outside the lock, while
  /// the update methods here write it only inside the lock.
  /// </summary>
  public ConcurrentDictionary<string, WebKDSScreen> CachedOrders { get; }
  /// <summary>
  /// Serializes all four update paths so that reading a screen's cache entry, comparing it and
  /// replacing it never interleaves with another path or with the bump storage edits made by
  /// UnbumpRevived.
  /// </summary>
  private readonly object _updateLock = new();
  
  /// <summary>
  /// Every dependency except the order filter and screen selection services is checked for null.
  /// CachedOrders starts empty, so screens get content only after the first UpdateFull.
  /// </summary>
  public ScreenUpdateService(
    [NotNull] IHubContext<WebKDSScreenHub, IWebKDSScreenHubClient> hubContext,
    [NotNull] IOrderFactory orderFactory,
    [NotNull] IScreenRenderService screenRenderService,
    [NotNull] IOrderBumpStorageManager orderBumpStorage,
    [NotNull] IItemBumpStorageManager itemBumpStorage,
    [NotNull] ISettingsService settingsService,
    [NotNull] IRestaurantCacheService restaurantCache,
    [NotNull] OrderBalancerService balancerService,
    [NotNull] VirtualStatusService virtualStatusService,
    [NotNull] IScreenActivityService screenActivityService,
    IOrderFilterService orderFilterService,
    IScreenSelectionService screenSelectionService)
  {
    _hubContext = hubContext ?? throw new ArgumentNullException(nameof(hubContext));

    _orderFactory = orderFactory ?? throw new ArgumentNullException(nameof(orderFactory));
    _screenRenderService = screenRenderService ?? throw new ArgumentNullException(nameof(screenRenderService));
    _orderBumpStorage = orderBumpStorage ?? throw new ArgumentNullException(nameof(orderBumpStorage));
    _itemBumpStorage = itemBumpStorage ?? throw new ArgumentNullException(nameof(itemBumpStorage));
    _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
    _restaurantCache = restaurantCache ?? throw new ArgumentNullException(nameof(restaurantCache));
    _balancerService = balancerService ?? throw new ArgumentNullException(nameof(balancerService));
    _virtualStatusService = virtualStatusService ?? throw new ArgumentNullException(nameof(virtualStatusService));
    _screenActivityService = screenActivityService ?? throw new ArgumentNullException(nameof(screenActivityService));
    _orderFilterService = orderFilterService;
    _screenSelectionService = screenSelectionService;

    CachedOrders = new ConcurrentDictionary<string, WebKDSScreen>();
  }

  /// <summary>
  /// Можно ли оставить заказ на экране
  /// После дозаказа/балансировки у заказа может быть 0 блюд тоже
  /// </summary>
  /// <param name="order"></param>
  /// <param name="filter"></param>
  /// <param name="emptiedByBalancing"></param>
  /// <returns></returns>
  private static bool ShouldKeepOrderForScreen(
    KitchenOrder order,
    ScreenFilterSettings filter,        /* фильтр экрана */
    bool emptiedByBalancing = false     /* true если балансировка отобрала все items */
  ) => order != null
      && ((order.Items?.Length ?? 0) > 0
         || (filter?.ShowEmptyOrders == true && !emptiedByBalancing));

  /// <summary>
  /// Rebuilds every screen from the complete list of orders and kitchen orders. Only this path
  /// gives the balancer and the virtual status service the full set of current ids for their
  /// cleanup, and only it creates missing cache entries. Throws on a null event name, which is
  /// otherwise used only in the log.
  /// </summary>
  public void UpdateFull(string eventName) // EVENT, PullFull
  {
    if (eventName == null) throw new ArgumentNullException(nameof(eventName));
    lock (_updateLock)
    {
      // Both queries run inside the lock, so every screen in this pass is built from the same
      // snapshot.
      var orders = PluginContext.Operations.GetOrders(false, false);
      var kitchenOrders = PluginContext.Operations.GetKitchenOrders(false);
      var skipOrders = _orderBumpStorage?.GetData() ?? [];                   // Скрытые заказы
      var skipItems = _itemBumpStorage?.GetData() ?? [];                     // Скрытые блюда
      var settings = _settingsService.GetCached();                           // Настройки
      // Read once per pass and passed to both the balancer and the factory, so they use the same
      // value for the whole pass.
      var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;// Обработка упакованных блюд
      var screenUpdated = new List<string>();

      // Обрабатываем все KitchenOrder через OrderBalancer
      foreach (var kitchenOrder in kitchenOrders)
        _balancerService.ProcessOrder(kitchenOrder.Id, kitchenOrder.Items, cachedPackedStatus);

      // Очищаем состояния для удалённых заказов
      _balancerService.ClearRemovedOrders([..kitchenOrders.Select(ko => ko.Id)]);

      // Очищаем виртуальные статусы удалённых заказов
      _virtualStatusService.ClearRemovedOrders([..kitchenOrders.Select(ko => ko.Id)]);

      // Maps queue GUIDs to queue codes once per pass; BuildScreenQueueCodes uses it to derive
      // each screen's code set for the balancing filter. ToDictionary on the next line throws if
      // two kitchen orders share an Id.
      var queueCodeLookup = settings?.BuildQueueCodeLookup() ?? new Dictionary<Guid, string>();

      // KitchenOrders в Dictionary для быстрого lookup в PendingSyncOrders (O(1) вместо O(n))
      var kitchenOrdersCache = kitchenOrders.ToDictionary(ko => ko.Id);

      // With null settings no screen is processed, nothing is broadcast, and
      // CheckPendingVirtualStatusSyncs returns at once.
      settings?.Screens.ForEach(screen =>
      {
        // A screen flagged as updating keeps its previous cache entry untouched; every update path
        // skips it the same way.
        if (screen.Updating)
          return;
        
        // The filter may be null; the keep rule then treats ShowEmptyOrders as off.
        var filter = _screenSelectionService.GetFilterByCode(screen.Code);

        // These are per-screen copies. UnbumpRevived removes entries from them, so the skip checks
        // later in the same pass already see the unbump.
        var screenSkipOrders = skipOrders.Where(x => x.ScreenCode == screen.Code).ToList();
        var screenSkipItems = skipItems.Where(x => x.ScreenCode == screen.Code).ToList();

        var screenQueueCodes = BuildScreenQueueCodes(screen, queueCodeLookup);

        // This must run before the skip filter below. An order bumped earlier that now has an item
        // neither deleted nor Served then reappears in this pass rather than the next one.
        foreach (var kitchenOder in kitchenOrders)
          UnbumpRevived(kitchenOder, screen.Code, screenSkipOrders);

        var newOrders = kitchenOrders
          .Where(kitchenOder => screenSkipOrders.All(x => x.OrderId != kitchenOder.Id))
          .Select(kitchenOrder =>
          {
            // The order's previous version on this screen, or null on the first build or when it
            // was not shown; the factory receives it together with the fresh kitchen order.
            var existingOrder = CachedOrders.TryGetValue(screen.Code, out var cacheScreen)
              ? cacheScreen.Orders?.FirstOrDefault(o => o.Id == kitchenOrder.Id)
              : null;

            var order = _orderFactory.CreateKitchenOrder(
              kitchenOrder, orders, screen, cachedPackedStatus, existingOrder);

            // Runs on the full order built by the factory, before projection and balancing narrow
            // it down.
            AssignVirtualOrderStatus(order, screen, kitchenOrder);

            // Projection may return null. Such an order skips balancing and the status
            // recalculation, and the keep rule then drops it because it rejects null.
            var projected = _screenRenderService.ProjectOrderForScreen(order, screen);
            var emptiedByBalancing = false;
            if (projected != null)
            {
              // Balancing can remove items, so the status is recalculated from the remaining items
              // right after it.
              emptiedByBalancing = ApplyBalancingFilter(projected, screenQueueCodes);
              _orderFactory.RecalculateOrderStatus(projected, screen);
            }
            // Keep rule: an order with items stays, and an order with zero items stays only if the
            // filter shows empty orders and balancing did not empty it. Example with
            // ShowEmptyOrders on: an order that arrives with no items is kept, but one whose two
            // items were both assigned to other queues has the flag set and is dropped.
            return new { Order = projected, EmptiedByBalancing = emptiedByBalancing };
          })
          .Where(x => ShouldKeepOrderForScreen(x.Order, filter, x.EmptiedByBalancing))
          .Select(x => x.Order).ToList();

        // Hidden items are removed only after balancing. Orders emptied by this step are judged by
        // the second keep check below, which has no balancing flag.
        newOrders.ForEach(x => _screenRenderService.ApplySkipItemsFilter(x, screenSkipItems));

        newOrders = _orderFilterService
          .Apply(newOrders, filter, null, o => o.OrderServiceType, o => o.OriginName, false, screen)
          .ToList();

        // Item hiding above may have changed the item lists, so each status is recalculated before
        // the final keep check.
        newOrders.ForEach(order => _orderFactory.RecalculateOrderStatus(order, screen));
        // The balancing flag defaults to false here, so an order emptied only by hidden items
        // stays when the filter shows empty orders.
        newOrders = newOrders.Where(x => ShouldKeepOrderForScreen(x, filter)).ToList();

        // Неактивному экрану новые заказы не добавляем, оставляем только уже показанные
        if (!_screenActivityService.IsScreenActive(screen.Code) && CachedOrders.TryGetValue(screen.Code, out var cachedScreenWhenInactive))
        {
          // An inactive screen that already has a cache entry keeps only the ids it already shows,
          // so those orders still update but new ones wait until it is active. Without a cache
          // entry, even an inactive screen receives the full list as its first content.
          var existingOrderIds = new HashSet<Guid>(cachedScreenWhenInactive.Orders.Select(o => o.Id));
          newOrders = newOrders.Where(o => existingOrderIds.Contains(o.Id)).ToList();
        }

        var webKdsScreen = new WebKDSScreen {Orders = newOrders};
        if (CachedOrders.TryGetValue(screen.Code, out var oldScreen))
        {
          webKdsScreen.Version = oldScreen.Version;
          // The old version is copied first so that an unchanged list serializes the same.
          // Example: the old entry is version 7; the same orders give equal JSON and nothing is
          // stored, while a single changed item stores version 8.
          if (webKdsScreen.ToJson() != oldScreen.ToJson())
          {
            webKdsScreen.Version = oldScreen.Version + 1;
            screenUpdated.Add(screen.Code);
            CachedOrders.AddOrUpdate(screen.Code, webKdsScreen);
          }
          else
            PluginContext.Log.Info($"Skip update {screen.Code} ({screen.Name}). Nothing changed {webKdsScreen.Orders.Count}");
        }
        else
        {
          // A first entry starts at version 1 and always counts as an update, even with no orders.
          webKdsScreen.Version = 1;
          PluginContext.Log.Info($"Init screen {screen.Code} ({screen.Name}). Save orders {webKdsScreen.Orders.Count}");
          screenUpdated.Add(screen.Code);
          CachedOrders.AddOrUpdate(screen.Code, webKdsScreen);
        }
      });

      // A single broadcast is sent after all screens are done, carrying only the codes of screens
      // whose entry changed.
      if (screenUpdated.Any())
      {
        _hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
        PluginContext.Log.Info("UpdateFull by " + eventName + " for screens " + string.Join(", ", screenUpdated));
      }
      else
        PluginContext.Log.Info("Skip update");

      // Passes the kitchen orders already loaded in this pass, so pending syncs for them need no
      // second lookup.
      CheckPendingVirtualStatusSyncs(settings?.Screens, kitchenOrdersCache);
    }
  }

  /// <summary>
  /// Updates only the given orders on each cached screen; a null or empty set returns before the
  /// lock is taken. Orders that did not change keep their place. Changed orders are removed and
  /// then appended, so they move to the end unless the order filter reorders them. Removed orders
  /// are not cleared from the balancer here.
  /// </summary>
  public void UpdateBatch(string eventName, HashSet<Guid> changedOrderIds) // EVENT, Batch
  {
    if (changedOrderIds == null || changedOrderIds.Count == 0)
      return;
    lock (_updateLock)
    {
      var skipOrders = _orderBumpStorage?.GetData() ?? [];
      var skipItems = _itemBumpStorage?.GetData() ?? [];
      var settings = _settingsService.GetCached();
      var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;
      var screenUpdated = new List<string>();

      // Получаем изменённые заказы
      var changedKitchenOrders = new Dictionary<Guid, IKitchenOrder>();
      // Each id is resolved once. A deleted order is stored as null, so the loops below can tell
      // deleted from unrequested ids, and every requested id is present as a key.
      foreach (var orderId in changedOrderIds)
      {
        var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
        changedKitchenOrders[orderId] = kitchenOrder; // null если удалён
      }

      // Обрабатываем изменённые KitchenOrder через OrderBalancer
      foreach (var pair in changedKitchenOrders)
        if (pair.Value != null)
          _balancerService.ProcessOrder(pair.Key, pair.Value.Items, cachedPackedStatus);

      var queueCodeLookup = settings?.BuildQueueCodeLookup() ?? new Dictionary<Guid, string>();

      settings?.Screens.ForEach(screen =>
      {
        if (screen.Updating)
          return;
        
        // Берём кэшированную версию и удаляем изменённые заказы
        if (!CachedOrders.TryGetValue(screen.Code, out var cachedScreen))
        {
          // Кэша нет - нужен полный апдейт, он обработает этот экран
          PluginContext.Log.Info($"Cache empty for screen {screen.Code}, skipping batch update");
          // A screen with no cache entry is left for UpdateFull, since the changed orders alone
          // cannot make up its whole list.
          return;
        }

        var screenSkipOrders = skipOrders.Where(x => x.ScreenCode == screen.Code).ToList();
        var screenSkipItems = skipItems.Where(x => x.ScreenCode == screen.Code).ToList();

        var filter = _screenSelectionService.GetFilterByCode(screen.Code);

        var screenQueueCodes = BuildScreenQueueCodes(screen, queueCodeLookup);

        // Unbumping first lets a revived order pass the skip check in the loop below.
        foreach (var orderId in changedOrderIds)
        {
          if (changedKitchenOrders.TryGetValue(orderId, out var kitchenOrder))
            UnbumpRevived(kitchenOrder, screen.Code, screenSkipOrders);
        }

        // The starting list is the cached screen without any changed order; the changed orders
        // that survive are added back after rebuilding.
        var newOrders = cachedScreen.Orders
          .Where(cachedOrder => !changedOrderIds.Contains(cachedOrder.Id))
          .ToList();

        // Добавляем заново созданные или обновлённые заказы
        foreach (var orderId in changedOrderIds)
        {
          // The indexer does not throw here because every id in the set was added as a key above.
          var kitchenOrder = changedKitchenOrders[orderId];
          // Скрытые и удалённые заказы не возвращаем
          if (screenSkipOrders.Any(x => x.OrderId == orderId) || kitchenOrder == null)
            continue;

          // На неактивный экран новые заказы не добавляем
          var cachedOrder = cachedScreen.Orders.FirstOrDefault(o => o.Id == orderId);
          // On an inactive screen an order that is not already shown is skipped, while one that is
          // already shown is still rebuilt.
          if (cachedOrder == null && !_screenActivityService.IsScreenActive(screen.Code))
            continue;

          // Unlike UpdateFull, no order list is loaded, so the factory receives null in its place.
          var order = _orderFactory.CreateKitchenOrder(kitchenOrder, null, screen, cachedPackedStatus, cachedOrder);
          AssignVirtualOrderStatus(order, screen, kitchenOrder);

          var projected = _screenRenderService.ProjectOrderForScreen(order, screen);
          if (projected == null) continue;
          var balancerEmptied = ApplyBalancingFilter(projected, screenQueueCodes);

          // The status is recalculated after balancing and again after hiding items, because each
          // step can change the item list.
          _orderFactory.RecalculateOrderStatus(projected, screen);
          _screenRenderService.ApplySkipItemsFilter(projected, screenSkipItems);
          _orderFactory.RecalculateOrderStatus(projected, screen);
          if (ShouldKeepOrderForScreen(projected, filter, balancerEmptied))
            newOrders.Add(projected);
        }

        newOrders = _orderFilterService
          .Apply(newOrders, filter, null, o => o.OrderServiceType, o => o.OriginName, false, screen)
          .ToList();

        // Final keep check without the balancing flag, so an order emptied only by hidden items
        // survives if the filter shows empty orders.
        newOrders = newOrders.Where(order => ShouldKeepOrderForScreen(order, filter)).ToList();

        var webKdsScreen = new WebKDSScreen {Orders = newOrders, Version = cachedScreen.Version};
        // Same JSON comparison as UpdateFull; if nothing differs, the cache entry and its version
        // stay as they were.
        if (webKdsScreen.ToJson() != cachedScreen.ToJson())
        {
          webKdsScreen.Version = cachedScreen.Version + 1;
          CachedOrders.AddOrUpdate(screen.Code, webKdsScreen);
          screenUpdated.Add(screen.Code);
        }
      });

      if (screenUpdated.Any())
      {
        _hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
        PluginContext.Log.Info($"UpdateBatch by {eventName} for {changedOrderIds.Count} orders, screens: {string.Join(", ", screenUpdated)}");
      }
      else
        PluginContext.Log.Info($"UpdateBatch: no changes for {changedOrderIds.Count} orders");

      // Values may be null for deleted ids. The pending sync then falls back to a direct lookup,
      // and if the order is still missing it drops the virtual status.
      CheckPendingVirtualStatusSyncs(settings?.Screens, changedKitchenOrders);
    }
  }

  /// <summary>
  /// Быстрое обновление одного заказа - точечная замена в кэше экранов
  /// </summary>
  /// <param name="eventName"></param>
  /// <param name="changedKitchenOrderId"></param>
  public void UpdateFast(string eventName, Guid changedKitchenOrderId) // EVENT, Fast
  {
    // Rebuilds a single order on each cached screen and puts it back at its former index. If the
    // order is hidden or deleted, it is removed with a version bump and no JSON comparison; any
    // other outcome is compared by JSON before it is stored.
    lock (_updateLock)
    {
      // Null when the order was deleted. The null still flows through to the removal branch for
      // each screen.
      var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(changedKitchenOrderId);
      var skipOrders = _orderBumpStorage?.GetData() ?? [];
      var skipItems = _itemBumpStorage?.GetData() ?? [];
      var settings = _settingsService.GetCached();
      var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;
      var screenUpdated = new List<string>();

      // Обрабатываем KitchenOrder через OrderBalancer
      if (kitchenOrder != null)
        _balancerService.ProcessOrder(kitchenOrder.Id, kitchenOrder.Items, cachedPackedStatus);

      var queueCodeLookup = settings?.BuildQueueCodeLookup() ?? new Dictionary<Guid, string>();

      settings?.Screens.ForEach(screen =>
      {
        if (screen.Updating)
          return;
        
        if (!CachedOrders.TryGetValue(screen.Code, out var cachedScreen))
        {
          // Кэша нет - нужен полный апдейт, он обработает этот экран
          PluginContext.Log.Info($"Cache empty for screen {screen.Code}, skipping fast update");
          return;
        }

        var screenSkipOrders = skipOrders.Where(x => x.ScreenCode == screen.Code).ToList();
        var screenSkipItems = skipItems.Where(x => x.ScreenCode == screen.Code).ToList();

        var filter = _screenSelectionService.GetFilterByCode(screen.Code);
        var screenQueueCodes = BuildScreenQueueCodes(screen, queueCodeLookup);

        // UnbumpRevived returns at once for a null order, so a deleted order is never unbumped.
        UnbumpRevived(kitchenOrder, screen.Code, screenSkipOrders);
        var skipOrder = screenSkipOrders.Any(x => x.OrderId == changedKitchenOrderId);
        // The index serves both to tell whether the screen shows the order and to restore its
        // position later.
        var orderIndex = cachedScreen.Orders.FindIndex(x => x.Id == changedKitchenOrderId);
        var orderInList = orderIndex >= 0;

        // На неактивный экран новый заказ не добавляем
        if (!orderInList && !_screenActivityService.IsScreenActive(screen.Code))
          return;

        // The list without the changed order; the rebuilt order, if kept, is inserted back below.
        var newOrders = cachedScreen.Orders.Where(o => o.Id != changedKitchenOrderId).ToList();

        // Only screens that showed the order change here. They get version plus one without a JSON
        // check, because the list lost an entry.
        if (skipOrder || kitchenOrder == null)
        {
          if (orderInList)
          {
            var updatedScreen = new WebKDSScreen { Orders = newOrders, Version = cachedScreen.Version + 1 };
            CachedOrders.AddOrUpdate(screen.Code, updatedScreen);
            screenUpdated.Add(screen.Code);

            PluginContext.Log.Info($"Order {changedKitchenOrderId} removed from screen {screen.Code}");
          }
          return;
        }

        var existingOrder = cachedScreen.Orders.FirstOrDefault(o => o.Id == changedKitchenOrderId);
        var order = _orderFactory.CreateKitchenOrder(
          kitchenOrder, null, screen, cachedPackedStatus, existingOrder);
        AssignVirtualOrderStatus(order, screen, kitchenOrder);

        // The projection result replaces the built order. If it is null, it skips balancing and
        // the keep rule rejects it.
        order = _screenRenderService.ProjectOrderForScreen(order, screen);
        var emptiedByBalancing = false;
        if (order != null)
        {
          emptiedByBalancing = ApplyBalancingFilter(order, screenQueueCodes);
          _orderFactory.RecalculateOrderStatus(order, screen);
        }

        if (ShouldKeepOrderForScreen(order, filter, emptiedByBalancing))
        {
          // The order filter runs on a one-order list. An empty result means the filter excludes
          // the order, which then stays out of the screen.
          var filteredOrders = _orderFilterService
            .Apply(new List<KitchenOrder> { order }, filter, null, o => o.OrderServiceType, o => o.OriginName, false, screen)
            .ToList();

          if (filteredOrders.Count > 0)
          {
            order = filteredOrders[0];
            _orderFactory.RecalculateOrderStatus(order, screen);
            _screenRenderService.ApplySkipItemsFilter(order, screenSkipItems);
            _orderFactory.RecalculateOrderStatus(order, screen);

            if (ShouldKeepOrderForScreen(order, filter))
            {
              // Возвращаем заказ на прежнее место в списке
              var insertIndex = orderIndex >= 0 && orderIndex <= newOrders.Count ? orderIndex : newOrders.Count;
              newOrders.Insert(insertIndex, order);
            }
          }
        }

        // A rebuild that produces identical JSON leaves both the cache entry and its version
        // unchanged.
        var webKdsScreen = new WebKDSScreen { Orders = newOrders, Version = cachedScreen.Version };
        var oldScreenJson = cachedScreen.ToJson();
        var newScreenJson = webKdsScreen.ToJson();

        if (oldScreenJson != newScreenJson)
        {
          webKdsScreen.Version = cachedScreen.Version + 1;
          CachedOrders.AddOrUpdate(screen.Code, webKdsScreen);
          screenUpdated.Add(screen.Code);
        }
      });

      if (screenUpdated.Any())
      {
        _hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
        PluginContext.Log.Info($"UpdateFast by {eventName} for order {changedKitchenOrderId}, screens: {string.Join(", ", screenUpdated)}");
      }
      else
        PluginContext.Log.Info($"UpdateFast: no changes for order {changedKitchenOrderId}");

      // Only an existing order is replayed here; for a deleted order this path does not check
      // pending virtual syncs.
      if (kitchenOrder != null)
        CheckPendingVirtualStatusSyncs(settings?.Screens, new Dictionary<Guid, IKitchenOrder> { { changedKitchenOrderId, kitchenOrder } });
    }
  }

  /// <summary>
  /// Обновление для одного заказа
  /// При смене типа заказа или заведения
  /// </summary>
  /// <param name="eventName"></param>
  /// <param name="kitchenOrderId"></param>
  /// <param name="screenCode"></param>
  /// <exception cref="ArgumentNullException"></exception>
  public void UpdateScreen(string eventName, Guid kitchenOrderId, string screenCode = null)
  {
    // Rebuilds one order on every screen, or only on the one matching screenCode, then re-runs the
    // order filter and item hiding over that screen's whole cached list. Returns without change
    // when the order no longer exists, and skips screens that have no cache entry. Unlike the
    // other paths, it edits the cached WebKDSScreen and its list in place and does not replay
    // pending virtual status syncs.
    if (eventName == null) throw new ArgumentNullException(nameof(eventName));
    lock (_updateLock)
    {
      var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(kitchenOrderId);
      if (kitchenOrder == null)
        return;
      var skipOrders = _orderBumpStorage?.GetData() ?? [];
      var skipItems = _itemBumpStorage?.GetData() ?? [];
      var settings = _settingsService.GetCached();
      var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;
      var screenUpdated = new List<string>();
      var queueCodeLookup = settings?.BuildQueueCodeLookup() ?? new Dictionary<Guid, string>();

      // A screenCode that matches no screen leaves every screen unchanged, and the method logs
      // "Skip update".
      settings?.Screens
        .Where(x => screenCode == null || screenCode == x.Code)
        .ToList()
        .ForEach(screen =>
        {
          if (screen.Updating)
            return;

          if (CachedOrders.TryGetValue(screen.Code, out var cachedScreen))
          {
            var screenSkipOrders = skipOrders.Where(x => x.ScreenCode == screen.Code).ToList();
            var screenSkipItems = skipItems.Where(x => x.ScreenCode == screen.Code).ToList();

            var screenQueueCodes = BuildScreenQueueCodes(screen, queueCodeLookup);

            UnbumpRevived(kitchenOrder, screen.Code, screenSkipOrders);

            // newOrders is the same list object as cachedScreen.Orders, so the RemoveAt and index
            // assignment below change the cached entry directly.
            var newOrders = cachedScreen.Orders;
            var orderIndex = newOrders.FindIndex(x => x.Id == kitchenOrderId);
            if (orderIndex < 0 && !_screenActivityService.IsScreenActive(screen.Code))
              return;
            // The snapshot is taken before any edit. Because the list is edited in place, a
            // comparison made afterwards could only compare the entry with itself.
            var oldScreenJson = cachedScreen.ToJson();
            if (screenSkipOrders.Any(x => x.OrderId == kitchenOrder.Id))
            {
              // Заказ скрыт - убираем
              if (orderIndex >= 0)
              {
                newOrders.RemoveAt(orderIndex);
                cachedScreen.Orders = newOrders;
                if (cachedScreen.ToJson() != oldScreenJson)
                {
                  screenUpdated.Add(screen.Code);
                  // The same object is bumped and stored again, so AddOrUpdate re-stores the
                  // reference that the edits above already changed.
                  cachedScreen.Version++;
                  CachedOrders.AddOrUpdate(screen.Code, cachedScreen);
                }
              }
            }
            else
            {
              // Пересобираем заказ с приоритетом саммари из кэша
              var existingOrder = cachedScreen.Orders?.FirstOrDefault(o => o.Id == kitchenOrder.Id);
              var order = _orderFactory.CreateKitchenOrder(
                kitchenOrder, null, screen, cachedPackedStatus, existingOrder);
              AssignVirtualOrderStatus(order, screen, kitchenOrder);

              order = _screenRenderService.ProjectOrderForScreen(order, screen);
              var emptiedByBalancing = false;
              if (order != null)
              {
                emptiedByBalancing = ApplyBalancingFilter(order, screenQueueCodes);
                _orderFactory.RecalculateOrderStatus(order, screen);
              }

              var webFilter = _screenSelectionService.GetFilterByCode(screen.Code);
              // Three outcomes: replace at the same index when the order is kept, append when it
              // is new and kept, and remove when it was shown but is no longer kept. A new order
              // that fails the rule is ignored.
              if (orderIndex >= 0 && ShouldKeepOrderForScreen(order, webFilter, emptiedByBalancing))
                newOrders[orderIndex] = order;
              else if (orderIndex < 0 && ShouldKeepOrderForScreen(order, webFilter, emptiedByBalancing))
                newOrders.Add(order);
              else if (orderIndex >= 0)
                newOrders.RemoveAt(orderIndex);

              // The filter runs over the whole list, so the other orders on the screen are
              // filtered again too, not just the changed one.
              newOrders = _orderFilterService
                .Apply(newOrders, webFilter, null, o => o.OrderServiceType, o => o.OriginName, false, screen)
                .ToList();

              newOrders.ForEach(o => _orderFactory.RecalculateOrderStatus(o, screen));
              // Hiding items and recalculating status also apply to every order on the screen, not
              // only the rebuilt one.
              newOrders.ForEach(x =>
              {
                _screenRenderService.ApplySkipItemsFilter(x, screenSkipItems);
                _orderFactory.RecalculateOrderStatus(x, screen);
              });

              newOrders = newOrders.Where(x => ShouldKeepOrderForScreen(x, webFilter)).ToList();

              // The filtered list is a new object, so it is assigned back to the cached entry
              // before the comparison.
              cachedScreen.Orders = newOrders;
              if (cachedScreen.ToJson() != oldScreenJson)
              {
                screenUpdated.Add(screen.Code);
                cachedScreen.Version++;
                CachedOrders.AddOrUpdate(screen.Code, cachedScreen);
              }
            }
          }
        });

      if (screenUpdated.Any())
      {
        _hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
        PluginContext.Log.Info("UpdateScreen by " + eventName 
                                                  + " for screens " 
                                                  + string.Join(", ", screenUpdated));
      }
      else
        PluginContext.Log.Info("Skip update");
    }
  }

  /// <summary>
  /// Убирает bump-запись для заказа, если в нём появились новые активные блюда
  /// </summary>
  /// <param name="kitchenOrder"></param>
  /// <param name="screenCode"></param>
  /// <param name="screenSkipOrders"></param>
  private void UnbumpRevived(
    IKitchenOrder kitchenOrder,
    string screenCode,
    List<BumpOrderRecord> screenSkipOrders)
  {
    // Does nothing for a null order or for an order that has no bump record on this screen.
    if (kitchenOrder == null)
      return;
    var record = screenSkipOrders.FirstOrDefault(x => x.OrderId == kitchenOrder.Id);
    if (record == null)
      return;
    // Example: a bumped order with two Served items and a newly added item with any other status
    // has an active item and is unbumped. If every item is Served or deleted, or Items is null,
    // the order stays bumped.
    var hasActiveItems = kitchenOrder.Items != null
                         && kitchenOrder.Items.Any(item =>
                           !item.Deleted
                           && item.ProcessingStatus != KitchenOrderItemProcessingStatus.Served);
    if (!hasActiveItems)
      return;
    // The record is removed both from storage and from the caller's per-screen list, so the
    // caller's skip checks in the same pass treat the order as visible.
    _orderBumpStorage.RemoveData(kitchenOrder.Id, screenCode);
    screenSkipOrders.Remove(record);

    // The order's virtual status on this screen is dropped together with its bump record.
    _virtualStatusService.RemoveVirtualStatus(kitchenOrder.Id, screenCode);

    PluginContext.Log.Info(
      $"Unbumped revived order {kitchenOrder.Id} on screen {screenCode}: " +
      $"order has new active (non-Served) items");
  }

  /// <summary>
  /// Turns the screen's queue GUIDs into queue codes with ordinal comparison, skipping GUIDs that
  /// are missing from the lookup. A null screen, queue list or lookup gives an empty set, which
  /// makes ApplyBalancingFilter leave items alone.
  /// </summary>
  private HashSet<string> BuildScreenQueueCodes(
    KdsScreenDto screen,
    Dictionary<Guid, string> queueCodeLookup)
  {
    var queueCodes = new HashSet<string>(StringComparer.Ordinal);
    if (screen?.QueuesGuids == null || queueCodeLookup == null)
    {
      return queueCodes;
    }

    foreach (var queueGuid in screen.QueuesGuids)
    {
      if (queueCodeLookup.TryGetValue(queueGuid, out var queueCode))
      {
        queueCodes.Add(queueCode);
      }
    }

    return queueCodes;
  }

  
  /// <summary>
  /// Применить фильтр балансировки заказов к заказу для экрана
  /// </summary>
  /// <param name="order"></param>
  /// <param name="screenQueueCodes"></param>
  /// <returns></returns>
  private bool ApplyBalancingFilter(KitchenOrder order, HashSet<string> screenQueueCodes)
  {
    // Не обрабатываем заказы без блюд
    if (order?.Items == null || order.Items.Length == 0)
		  return false;

    // In this case, as with no items or balancing turned off, the method returns false and leaves
    // Items as it was.
    if (screenQueueCodes == null || screenQueueCodes.Count == 0)
    {
      // Мы не знаем для какого экрана фильтровать - не рискуем трогать Items
      return false;
    }

    // Балансировка выключена - ничего не фильтруем
    if (!_balancerService.IsEnabled)
    {
      return false;
    }

    // Items is replaced with the kept list even when nothing was removed. Null items are dropped
    // without counting as filtered out.
    var kept = new List<KitchenOrderItem>();
    var anyFilteredOut = false;

    foreach (var item in order.Items)
    {
      if (item == null)
        continue;

      // Currently unsolved issue of unassigning seperate items/modifiers from backoffice.
      // Ignore them so they can continue to be displayed
      if (item.IsSeparate 
          && (item.Modifiers?.Any(m => m is { IsSeparate: true, Deleted: false }) == true
              || item.UnfilteredSeparateModifiers?
                .Any(m => m is { IsSeparate: true, Deleted: false }) == true))
      {
        // A separate item with a live separate modifier, whether in its own modifiers or in the
        // unfiltered ones, is always kept, whatever the balancer assigned.
        kept.Add(item);
        continue;
      }

      // Looks up the queue codes the balancer assigned to this item of this order.
      var assignedCodes = _balancerService.GetAssignedQueueCodes(order.Id, item.Id);

      // Если блюдо ещё не сбалансировано - оставляем
      if (assignedCodes == null || assignedCodes.Count == 0)
      {
        // An item the balancer has not assigned yet stays visible on every screen that balances.
        kept.Add(item);
        continue;
      }

      var shouldShow = false;
      // The item is shown if any one of its assigned codes belongs to this screen.
      foreach (var code in assignedCodes)
      {
        if (screenQueueCodes.Contains(code))
        {
          shouldShow = true;
          break;
        }
      }

      if (shouldShow)
        kept.Add(item);
      else
        anyFilteredOut = true;
    }

    order.Items = kept.ToArray();
    // Returns true only when balancing removed at least one item and left none. Example: item A
    // assigned {Q1} and item B assigned {Q2} on a screen with {Q1} leaves [A] and returns false.
    // The same items on a screen with {Q3} leave none and return true. An order whose items are
    // all null ends up empty and returns false.
    return anyFilteredOut && kept.Count == 0;
  }

  /// <summary>
  /// Инициализация виртуального статуса заказа при расчёте его для экрана
  /// </summary>
  /// <param name="baseOrder">Заказ, собранный для экрана,
  /// сюда записывается виртуальный статус экрана</param>
  /// <param name="screen">Экран, для которого собирается заказ. Нужен код экрана и список
  /// правил подстановки статусов из его настроек</param>
  /// <param name="kitchenOrder">Исходный кухонный заказ, с него берётся реальный статус для инициализации</param>
  private void AssignVirtualOrderStatus(KitchenOrder baseOrder, KdsScreenDto screen, IKitchenOrder kitchenOrder)
  {
    // Работает только если на экране есть правила подстановки и есть оба заказа
    if (baseOrder == null || !screen.HasOrderStatusPredicates || kitchenOrder == null)
      return;

    // Does nothing when either order is null or the screen has no predicates; the screen itself
    // must not be null. Otherwise the service receives the real processing status and the rules,
    // and its result is written onto the order.
    baseOrder.VirtualOrderStatus = _virtualStatusService.InitializeIfNeeded(
      baseOrder.Id,
      screen.Code,
      kitchenOrder.ProcessingStatus,
      screen.OrderStatusPredicates);
  }

  /// <summary>
  /// Доигрывает отложенные синхронизации виртуальных статусов по всем сохранённым в
  /// <see cref="VirtualStatusService"/> pending-записям.
  /// </summary>
  /// <param name="screens">Экраны из актуальных настроек. Если null, функция
  /// ничего не делает</param>
  /// <param name="kitchenOrdersCache">Готовые <see cref="IKitchenOrder"/> по id, которые
  /// уже загружены в текущем цикле обновления и не нужно запрашивать заново через API</param>
  private void CheckPendingVirtualStatusSyncs(
    List<KdsScreenDto> screens,
    IDictionary<Guid, IKitchenOrder> kitchenOrdersCache = null)
  {
    // Also called with null when settings are missing; in that case no pending sync is checked.
    if (screens == null)
      return;

    foreach (var screen in screens)
    {
      if (!screen.HasOrderStatusPredicates)
        continue;

      // The service lists the pending orders for this screen and these predicates; screens without
      // predicates are skipped above.
      foreach (var item in _virtualStatusService.GetPendingSyncOrders(screen.Code, screen.OrderStatusPredicates))
      {
        // Получаем order из кэша если доступно, иначе через API
        var orderId = item.orderId;
        IKitchenOrder kitchenOrder = null;
        if (kitchenOrdersCache != null)
          kitchenOrdersCache.TryGetValue(orderId, out kitchenOrder);
        if (kitchenOrder == null)
          kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);

        if (kitchenOrder == null)
        {
          // Заказ исчез из контекста - чистим pending чтобы не висело вечно
          _virtualStatusService.RemoveVirtualStatus(orderId, screen.Code);
          continue;
        }

        // The sync uses the current kitchen order; its result is not used here.
        _virtualStatusService.TrySyncToIiko(orderId, screen.Code, screen, kitchenOrder);
      }
    }
  }
}
