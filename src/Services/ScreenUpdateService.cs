using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Hubs;
using Brarovo.Front.Api.WebKDS.Hubs.Interfaces;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services.Balancing;
using Brarovo.Front.Api.WebKDS.Services.Sorting;
using Brarovo.Front.Api.WebKDS.Storage;


namespace Brarovo.Front.Api.WebKDS.Services
{
	/// <summary>
	/// Keeps one cached render per kitchen screen and refreshes it in four ways: full (every
	/// screen, every order), batch (a set of orders), fast (one order, all screens) and screen (one
	/// order, one or all screens). Every path that changes the cache raises the screen's Version
	/// and then broadcasts the changed screen codes once, after all screens are processed.
	/// </summary>
	public class ScreenUpdateService : IScreenUpdateService
	{
		// A record of every order that was direct-rendered (visible) on a screen during
		// an update. Persisted to SQLite so it survives a plugin reload. ScreenUpdateService
		// is a singleton; both Update* methods run under _updateLock.
		private readonly Dictionary<string, HashSet<Guid>> _visibleOrderIdsByScreen;
		private readonly MultiWorkshopService _multiWorkshop;
		private readonly IHubContext<WebKDSScreenHub, IWebKDSScreenHubClient> _hubContext;
		private readonly IOrderFactory _orderFactory;
		private readonly IScreenRenderService _screenRenderService;
		private readonly IOrderBumpStorageManager _orderBumpStorage;
		private readonly IItemBumpStorageManager _itemBumpStorage;
		private readonly IOrderFilterService _orderFilterService;
		private readonly IScreenSelectionService _screenSelectionService;
		private readonly ISettingsService _settingsService;
		private readonly IRestaurantCacheService _restaurantCache;
		private readonly OrderBalancerService _balancerService;
		private readonly VirtualStatusService _virtualStatusService;
		private readonly IScreenActivityService _screenActivityService;
		private readonly IDishesViewBuilder _dishesViewBuilder;
		private readonly SortingEngine _sortingEngine;
		private readonly QueueManager _queueManager;
		private readonly KitchenIndicatorsService _indicatorsService;
		private readonly KdsSqliteStorage _sqliteStorage;
		/// <summary>
		/// Together with _indicatorsHadChanges, this keeps UpdateIndicators from logging the same
		/// message on every call.
		/// </summary>
		private bool _indicatorsNoSettingsLogged;
		private bool _indicatorsHadChanges;

		/// <summary>
		/// Keyed by screen code. A screen with no entry here is skipped by every path except
		/// UpdateFull, which creates the entry with Version 1.
		/// </summary>
		public ConcurrentDictionary<string, WebKDSScreen> CachedOrders { get; }

		private readonly object _updateLock = new object();

		// Per-screen sort mode cache (valid for the duration of one UpdateFull call)
		// Cleared at the start of every UpdateFull — also guards against stale data if
		// the method exits early without completing (exception, etc.)
		// DO NOT use as a persistent cache across calls.
		private readonly Dictionary<string, string> _sortModeCache
			= new Dictionary<string, string>(StringComparer.Ordinal);

		// Per-screen dynamic sort state (for byStatusTime mode).
		// Hot volatile state — serialised under _updateLock.
		private readonly Dictionary<string, ByStatusTimeSortState> _dynamicSortStates
			= new Dictionary<string, ByStatusTimeSortState>(StringComparer.Ordinal);

		public ScreenUpdateService(IHubContext<WebKDSScreenHub, IWebKDSScreenHubClient> hubContext,
			IOrderFactory orderFactory,
			IScreenRenderService screenRenderService,
			IOrderBumpStorageManager orderBumpStorage,
			IItemBumpStorageManager itemBumpStorage,
			ISettingsService settingsService,
			IRestaurantCacheService restaurantCache,
			OrderBalancerService balancerService,
			VirtualStatusService virtualStatusService,
			IScreenActivityService screenActivityService,
			IDishesViewBuilder dishesViewBuilder,
			SortingEngine sortingEngine,
			QueueManager queueManager,
			IOrderFilterService orderFilterService,
			IScreenSelectionService screenSelectionService,
			KitchenIndicatorsService indicatorsService,
			KdsSqliteStorage sqliteStorage = null,
			MultiWorkshopService multiWorkshop = null)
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
			_dishesViewBuilder = dishesViewBuilder ?? throw new ArgumentNullException(nameof(dishesViewBuilder));
			_sortingEngine = sortingEngine ?? throw new ArgumentNullException(nameof(sortingEngine));
			_queueManager = queueManager ?? throw new ArgumentNullException(nameof(queueManager));
			_orderFilterService = orderFilterService;
			_screenSelectionService = screenSelectionService;
			_indicatorsService = indicatorsService;
			_multiWorkshop = multiWorkshop;
			// With no storage injected, a default KdsSqliteStorage is created, so _sqliteStorage
			// is never null below.
			_sqliteStorage = sqliteStorage ?? new KdsSqliteStorage();
			// Seed the "seen" map from SQLite so the set of visible orders per screen survives
			// a plugin reload.
			_visibleOrderIdsByScreen = _sqliteStorage.LoadScreenOrders();

			CachedOrders = new ConcurrentDictionary<string, WebKDSScreen>();
		}

		// Builds the screen payload the client renders: the orders plus the client dishes
		// view built from the exact same orders, so the two always agree.
		private WebKDSScreen BuildScreenResult(KdsScreenDto screen, List<KitchenOrder> orders, ulong version = 0UL, KitchenIndicatorsDto indicators = null)
		{
			// A null list is rendered as an empty screen.
			List<KitchenOrder> shownOrders = orders ?? new List<KitchenOrder>();
			// Called on every build, so the visible set always matches the orders just rendered.
			// WasVisibleOnScreen reads it on the next pass.
			RememberScreenOrders(screen.Code, shownOrders);
			List<KitchenDishReference> dishes;
			try
			{
				// If the dishes build fails, the orders are still published and only the dishes
				// list is empty.
				dishes = _dishesViewBuilder.Build(screen, shownOrders);
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(
					$"[DishesView] Build failed for screen {screen.Code}: {ex.Message}\n{ex.StackTrace}. Falling back to empty dishes list");
				dishes = new List<KitchenDishReference>();
			}

			return new WebKDSScreen
			{
				Orders = shownOrders,
				Dishes = dishes,
				Version = version,
				Indicators = indicators
			};
		}

		private static KitchenIndicatorsDto GetIndicatorsForScreen(
			Dictionary<string, KitchenIndicatorsDto> indicatorsByScreen,
			string screenCode)
		{
			// Screens without indicators, including screens the indicators service leaves out, get
			// null.
			if (indicatorsByScreen == null || string.IsNullOrEmpty(screenCode))
				return null;

			KitchenIndicatorsDto indicators;
			return indicatorsByScreen.TryGetValue(screenCode, out indicators) ? indicators : null;
		}

		private static bool ShouldKeepOrderForScreen(
			KitchenOrder order,
			ScreenFilterSettings filter,
			bool emptiedByBalancing = false)
		{
			if (order == null)
			{
				return false;
			}

			// An order is kept if it has items, or if it is empty, the filter has ShowEmptyOrders
			// on, and balancing did not empty it. Example: an order whose 3 items are all assigned
			// to another screen's queues is dropped even with ShowEmptyOrders on.
			return (order.Items?.Length ?? 0) > 0
				|| (filter?.ShowEmptyOrders == true && !emptiedByBalancing);
		}

		public void UpdateFull(string eventName)
		{
			if (eventName == null)
			{
				throw new ArgumentNullException(nameof(eventName));
			}

			lock (_updateLock)
			{
				var orders = PluginContext.Operations.GetOrders(false, false);
				var kitchenOrders = PluginContext.Operations.GetKitchenOrders(false);
				// A failed reconcile is logged and the full update goes on.
				try { _multiWorkshop?.ReconcileOrders(kitchenOrders); }
				catch (MultiWorkshopException ex) { PluginContext.Log.Warn($"[MultiWorkshop] Reconcile unavailable: {ex.Message}"); }

				var screenUpdated = new List<string>();

				var skipOrders = _orderBumpStorage?.GetData() ?? new List<BumpOrderRecord>();
				var skipItems = _itemBumpStorage?.GetData() ?? new List<BumpItemRecord>();
				var kdsSetting = _settingsService.GetCached();
				var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;

				// Process balancing assignments for new/changed orders
				foreach (var kOrder in kitchenOrders)
				{
					_balancerService.ProcessOrder(kOrder.Id, kOrder.Items, cachedPackedStatus);
				}

				// Clean up assignments for removed kitchen orders
				_balancerService.ClearRemovedOrders(new HashSet<Guid>(kitchenOrders.Select(ko => ko.Id)));

				// Clean up virtual statuses for removed kitchen orders
				_virtualStatusService.ClearRemovedOrders(new HashSet<Guid>(kitchenOrders.Select(ko => ko.Id)));

				var queueCodeLookup = kdsSetting?.BuildQueueCodeLookup() ?? new Dictionary<Guid, string>();

				// Indicators are computed once per full pass, from the same snapshot as the
				// orders.
				Dictionary<string, KitchenIndicatorsDto> indicatorsByScreen = RecalculateIndicators(kitchenOrders, kdsSetting);

				// Reset sort mode cache ONCE for the entire UpdateFull pass — not per screen.
				ClearSortModeCache();

				kdsSetting?.Screens.ForEach(screen =>
				{
					// A screen marked Updating is skipped. Its cached render and version stay as
					// they are.
					if (screen.Updating)
					{
						return;
					}

					var filter = _screenSelectionService.GetFilterByCode(screen.Code);
					var screenSkipOrders = skipOrders.Where(x => x.ScreenCode == screen.Code).ToList();
					var screenSkipItems = skipItems.Where(x => x.ScreenCode == screen.Code).ToList();

					// Extract this screen's queue codes for balancing filter (computed once, used by BuildProjectedOrderForUpdate)
					var screenQueueCodes = BuildScreenQueueCodes(screen, queueCodeLookup);

					// Unbump orders that received new active items after they were bumped.
					foreach (var kitchenOrder in kitchenOrders)
					{
						// Must run before the bump filter below. It removes revived orders from
						// screenSkipOrders, so they come back in this same pass.
						UnbumpRevived(kitchenOrder, screen.Code, screenSkipOrders);
					}

					var screenOrders = kitchenOrders
						.Where(kitchenOrder => screenSkipOrders.All(x => x.OrderId != kitchenOrder.Id))
						.Select(kitchenOrder =>
						{
							// Capture cached order BEFORE CreateKitchenOrder modifies Items in-place
							var cachedOrder = CachedOrders.TryGetValue(screen.Code, out var cached)
								? cached.Orders?.FirstOrDefault(o => o.Id == kitchenOrder.Id)
								: null;

							var kitchenOrderView = _orderFactory.CreateKitchenOrder(kitchenOrder, orders, screen, cachedPackedStatus, cachedOrder);

							// Assign virtual order status before item filtering
							AssignVirtualOrderStatus(kitchenOrderView, screen, kitchenOrder);

							// Apply item filter BEFORE balancing — predicates operate on the full item set.
							// emptiedByBalancing flag is carried through the Select pipeline so the Where
							// below can check it without a second method call per order.
							var projected = _screenRenderService.ProjectOrderForScreen(kitchenOrderView, screen);
							// Balancing runs only on orders the item filter kept. The
							// emptiedByBalancing flag travels with each order to the keep check.
							var (filtered, emptiedByBalancing) = projected != null
								? (order: projected, emptiedByBalancing: ApplyBalancingFilter(projected, screenQueueCodes))
								: (order: (KitchenOrder)null, emptiedByBalancing: false);

							return (Order: filtered, EmptiedByBalancing: emptiedByBalancing);
						})
						.Where(x => ShouldKeepOrderForScreen(x.Order, filter, x.EmptiedByBalancing))
						.Select(x => x.Order)
						.ToList();

					screenOrders = FinalizeOrdersForScreen(screenOrders, filter, screen, screenSkipItems);

					// A screen nobody is watching only refreshes the orders it already shows;
					// new orders are left for the on-demand catch-up.
					if (!_screenActivityService.IsScreenActive(screen.Code))
					{
						CachedOrders.TryGetValue(screen.Code, out var shownScreen);
						if (shownScreen != null)
						{
							var existingOrderIds = new HashSet<Guid>(shownScreen.Orders.Select(o => o.Id));
							screenOrders = screenOrders.Where(o => existingOrderIds.Contains(o.Id)).ToList();
						}
					}

					screenOrders = ApplySorting(screenOrders, screen, kdsSetting);
					var newOrders = BuildScreenResult(screen, screenOrders, indicators: GetIndicatorsForScreen(indicatorsByScreen, screen.Code));

					if (CachedOrders.TryGetValue(screen.Code, out var oldOrders))
					{
						// The old version is copied in before both sides are serialized, so the
						// JSON comparison sees only content changes.
						newOrders.Version = oldOrders.Version;

						var oldJson = JsonConvert.SerializeObject(oldOrders);
						var newJson = JsonConvert.SerializeObject(newOrders);

						if (newJson != oldJson)
						{
							// The version rises by exactly one per changed render. Unchanged
							// screens keep their version and are not broadcast.
							newOrders.Version = oldOrders.Version + 1;
							screenUpdated.Add(screen.Code);
							CachedOrders.AddOrUpdate(screen.Code, newOrders);
						}
						else
						{
							PluginContext.Log.Info($"Skip update {screen.Code} ({screen.Name}). Nothing changed {newOrders.Orders.Count}");
							// This only leaves the lambda for this screen; the ForEach moves on to
							// the next one.
							return;
						}
					}
					else
					{
						newOrders.Version = 1;
						PluginContext.Log.Info($"Init screen {screen.Code} ({screen.Name}). Save orders {newOrders.Orders.Count}");
						screenUpdated.Add(screen.Code);
						CachedOrders.AddOrUpdate(screen.Code, newOrders);
					}
				});

				if (screenUpdated.Any())
				{
					// One broadcast for all changed screens. It carries only codes, not the
					// orders.
					_hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
					PluginContext.Log.Info($"UpdateFull by {eventName} for screens {string.Join(", ", screenUpdated)}");
				}
				else
				{
					PluginContext.Log.Info("Skip update");
				}

				// Check if any virtual statuses should be synced to iiko
				CheckPendingVirtualStatusSyncs(kdsSetting?.Screens, kitchenOrders.ToDictionary(ko => ko.Id));
			}
		}

		/// <summary>
		/// Batch refresh for events that change a group of orders at once.
		/// Projects only the changed orders against the cached screen orders,
		/// re-balances them once, then re-sorts per screen. Unlike UpdateFull this
		/// does NOT rebuild every screen. Screens that have no cached render yet
		/// are skipped.
		/// </summary>
		public void UpdateBatch(string eventName, HashSet<Guid> changedOrderIds)
		{
			// An empty or null set returns without taking the lock, notifying or syncing.
			if (changedOrderIds == null || changedOrderIds.Count == 0)
			{
				return;
			}

			lock (_updateLock)
			{
				ClearSortModeCache();

				var skipOrders = _orderBumpStorage?.GetData() ?? new List<BumpOrderRecord>();
				var skipItems = _itemBumpStorage?.GetData() ?? new List<BumpItemRecord>();
				var kdsSetting = _settingsService.GetCached();
				var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;
				var screenUpdated = new List<string>();

				// Batch events mutate the changed orders, so resolve each once.
				var changedKitchenOrders = new Dictionary<Guid, IKitchenOrder>();
				foreach (var orderId in changedOrderIds)
				{
					var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
					// A null is stored for an order that no longer exists. Later steps treat that
					// as a removal, and every id in changedOrderIds has a key here.
					changedKitchenOrders[orderId] = kitchenOrder;
				}

				// Re-apply balancing only for the changed orders (unchanged ones keep
				// their assignments), then project the changed orders against the cache.
				foreach (var kvp in changedKitchenOrders)
				{
					if (kvp.Value != null)
					{
						_balancerService.ProcessOrder(kvp.Key, kvp.Value.Items, cachedPackedStatus);
					}
				}

				// Screen queue codes do not depend on the order being projected, so resolve once per batch.
				var queueCodeLookup = kdsSetting?.BuildQueueCodeLookup() ?? new Dictionary<Guid, string>();

				kdsSetting?.Screens.ForEach(screen =>
				{
					if (screen.Updating)
					{
						return;
					}

					// Per-order projection needs prior state; with no cached render yet,
					// defer to the next full refresh instead of guessing.
					WebKDSScreen cachedScreen;
					CachedOrders.TryGetValue(screen.Code, out cachedScreen);
					if (cachedScreen == null)
					{
						PluginContext.Log.Info($"Cache empty for screen {screen.Code}, skipping batch update");
						return;
					}

					var screenSkipOrders = skipOrders.Where(x => x.ScreenCode == screen.Code).ToList();
					var screenSkipItems = skipItems.Where(x => x.ScreenCode == screen.Code).ToList();
					var filter = _screenSelectionService.GetFilterByCode(screen.Code);

					// Extract this screen's queue codes for balancing filter
					var screenQueueCodes = BuildScreenQueueCodes(screen, queueCodeLookup);

					// An order removed in a batch cannot "revive".
					foreach (var kitchenOrder in changedKitchenOrders.Values)
					{
						UnbumpRevived(kitchenOrder, screen.Code, screenSkipOrders);
					}

					// Works on a copy, so the cached screen stays untouched for the JSON
					// comparison below.
					var screenOrders = new List<KitchenOrder>(cachedScreen.Orders ?? new List<KitchenOrder>());

					foreach (var orderId in changedOrderIds)
					{
						var kitchenOrder = changedKitchenOrders[orderId];
						var isSkipped = screenSkipOrders.Any(x => x.OrderId == orderId);
						// changedOrderIds is a set, so each order is looked up, replaced or
						// removed at most once per screen.
						var existing = screenOrders.FindIndex(o => o.Id == orderId);
						var existingView = existing >= 0 ? screenOrders[existing] : null;

						// A bumped or vanished order is removed. If it is absent from the cache,
						// nothing happens.
						if (isSkipped || kitchenOrder == null)
						{
							// Bumped on this screen, or the kitchen order is gone.
							if (existing >= 0) screenOrders.RemoveAt(existing);
							continue;
						}

						if (existingView == null && !_screenActivityService.IsScreenActive(screen.Code))
						{
							// Brand-new order on a screen nobody is watching — defer it to the
							// on-demand catch-up, the same way UpdateFast skips an absent order.
							continue;
						}

						var value = BuildProjectedOrderForBatch(kitchenOrder, screen, existingView, cachedPackedStatus, screenQueueCodes, out bool emptiedByBalancing);

						// A null projection fails this check, so an order the screen filter drops
						// is removed from the list.
						if (ShouldKeepOrderForScreen(value, filter, emptiedByBalancing))
						{
							if (existing >= 0) screenOrders[existing] = value;
							else screenOrders.Add(value);
						}
						else if (existing >= 0)
						{
							screenOrders.RemoveAt(existing);
						}
					}

					screenOrders = FinalizeOrdersForScreen(screenOrders, filter, screen, screenSkipItems);

					screenOrders = ApplySorting(screenOrders, screen, kdsSetting);
					// Cached version and indicators are passed through so only order or dish
					// changes make the JSON differ. A batch never changes indicators.
					var newOrders = BuildScreenResult(screen, screenOrders, cachedScreen.Version, cachedScreen.Indicators);
					var oldJson = JsonConvert.SerializeObject(cachedScreen);
					var newJson = JsonConvert.SerializeObject(newOrders);
					if (newJson != oldJson)
					{
						newOrders.Version = cachedScreen.Version + 1;
						CachedOrders.AddOrUpdate(screen.Code, newOrders);
						screenUpdated.Add(screen.Code);
					}
				});

				if (screenUpdated.Any())
				{
					_hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
					PluginContext.Log.Info($"UpdateBatch by {eventName} for {changedOrderIds.Count} orders, screens: {string.Join(", ", screenUpdated)}");
				}
				else
				{
					PluginContext.Log.Info($"UpdateBatch: no changes for {changedOrderIds.Count} orders");
				}

				// Check for pending virtual status syncs on affected orders
				CheckPendingVirtualStatusSyncs(kdsSetting?.Screens, changedKitchenOrders);
			}
		}

		// Projects one changed kitchen order for a batch on the given screen: builds the
		// screen-view from the kitchen order and the cached order, assigns the virtual
		// status, applies the screen item filter and the per-screen balancing, and returns
		// the projected order (null when the screen filter drops it).
		// emptiedByBalancing is set true when the order had items but balancing stripped all of
		// them for this screen — the caller uses it to support ShowEmptyOrders.
		private KitchenOrder BuildProjectedOrderForBatch(IKitchenOrder kitchenOrder, KdsScreenDto screen, KitchenOrder cachedOrder, bool cachedPackedStatus, HashSet<string> screenQueueCodes, out bool emptiedByBalancing)
		{
			emptiedByBalancing = false;
			var kitchenOrderView = _orderFactory.CreateKitchenOrder(kitchenOrder, null, screen, cachedPackedStatus, cachedOrder);

			// Assign virtual order status before item filtering
			AssignVirtualOrderStatus(kitchenOrderView, screen, kitchenOrder);

			// Apply item filter BEFORE balancing — predicates operate on the full item set
			var filtered = _screenRenderService.ProjectOrderForScreen(kitchenOrderView, screen);
			if (filtered == null)
			{
				return null;
			}

			// Balancing sees only the items the screen's item filter kept.
			emptiedByBalancing = ApplyBalancingFilter(filtered, screenQueueCodes);
			return filtered;
		}

		public void UpdateFast(string eventName, Guid changedKitchenOrderId)
		{
			lock (_updateLock)
			{
				var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(changedKitchenOrderId);
				var skipOrders = _orderBumpStorage?.GetData() ?? new List<BumpOrderRecord>();
				var skipItems = _itemBumpStorage?.GetData() ?? new List<BumpItemRecord>();
				var kdsSetting = _settingsService.GetCached();
				var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;

				// Re-balance only the changed order
				if (kitchenOrder != null)
				{
					// Only the changed order is re-balanced; other orders keep their assignments.
					_balancerService.ProcessOrder(kitchenOrder.Id, kitchenOrder.Items, cachedPackedStatus);
				}

				var screenUpdated = new List<string>();

				// Build queue code lookup once per UpdateFast call — screen queue codes don't change
				// between screens within a single event
				var queueCodeLookup = kdsSetting?.BuildQueueCodeLookup() ?? new Dictionary<Guid, string>();

				kdsSetting?.Screens.ForEach(screen =>
				{
					if (screen.Updating)
					{
						return;
					}

					WebKDSScreen cachedScreen;
					CachedOrders.TryGetValue(screen.Code, out cachedScreen);

					if (cachedScreen == null)
					{
						PluginContext.Log.Info($"Cache empty for screen {screen.Code}, skipping fast update");
						return;
					}

					var screenSkipOrders = skipOrders.Where(x => x.ScreenCode == screen.Code).ToList();
					var screenSkipItems = skipItems.Where(x => x.ScreenCode == screen.Code).ToList();
					var filter = _screenSelectionService.GetFilterByCode(screen.Code);

					// Extract this screen's queue codes for balancing filter
					var screenQueueCodes = BuildScreenQueueCodes(screen, queueCodeLookup);

					// Runs before the bump check below, so a revived order is treated as not
					// bumped.
					UnbumpRevived(kitchenOrder, screen.Code, screenSkipOrders);

					// Index in the cached list, taken before the order is removed. With noSort it
					// is reused below to put the order back in its old slot.
					var existingIndex = cachedScreen.Orders.FindIndex(x => x.Id == changedKitchenOrderId);
					var isChangedOrderInScreen = existingIndex >= 0;
					// An order not yet shown on an inactive screen is left for the on-demand
					// catch-up.
					if(!isChangedOrderInScreen && !_screenActivityService.IsScreenActive(screen.Code))
						return;

					// A new list without the changed order. The cached list stays intact for the
					// JSON comparison.
					var screenOrders = cachedScreen.Orders
						.Where(o => o.Id != changedKitchenOrderId)
						.ToList();

					if (screenSkipOrders.Any(x => x.OrderId == changedKitchenOrderId) || kitchenOrder == null)
					{
						RemoveDynamicSortOrder(screen.Code, changedKitchenOrderId);
						// A deferred brand-new order changes nothing visible (and is never in the
						// cache) — skip the cache rewrite + broadcast.
						if (isChangedOrderInScreen)
						{
							// Removing a shown order always changes visible content, so the
							// version is raised without a comparison.
							var screenWithoutOrder = BuildScreenResult(screen, screenOrders, cachedScreen.Version + 1, cachedScreen.Indicators);
							CachedOrders.AddOrUpdate(screen.Code, screenWithoutOrder);
							screenUpdated.Add(screen.Code);
							PluginContext.Log.Info($"Order {changedKitchenOrderId} removed from screen {screen.Code}");
						}
					}
					else
					{
						var oldOrder = cachedScreen.Orders?.FirstOrDefault(o => o.Id == kitchenOrder.Id);
						var kitchenOrderView = _orderFactory.CreateKitchenOrder(kitchenOrder, null, screen, cachedPackedStatus, oldOrder);

						// Assign virtual order status before item filtering
						AssignVirtualOrderStatus(kitchenOrderView, screen, kitchenOrder);

						// Apply item filter BEFORE balancing — predicates operate on the full item set
						var filtered = _screenRenderService.ProjectOrderForScreen(kitchenOrderView, screen);
						if (filtered != null)
						{
							bool emptiedByBalancing = ApplyBalancingFilter(filtered, screenQueueCodes);

							if (ShouldKeepOrderForScreen(filtered, filter, emptiedByBalancing))
							{
								// Appended for now. The block below moves it to its sorted
								// position.
								screenOrders.Add(filtered);
							}
						}

						// Bump / screen / payment policy.
						screenOrders = FinalizeOrdersForScreen(screenOrders, filter, screen, screenSkipItems);

						// Dynamic sort for key-based modes: remove-old + insert-new
						if (filtered != null && screenOrders.Remove(filtered))
						{
							var modeForInsert = GetSortOrderModeCached(screen, kdsSetting);
							var paramsForInsert = GetSortOrderParams(screen, kdsSetting);
							if (_sortingEngine.GetComparator(modeForInsert, paramsForInsert).SupportsDynamicReorder)
							{
								// Dynamic mode: append, then full re-sort resolves lazy tokens
								screenOrders.Insert(screenOrders.Count, filtered);
							}
							else
							{
								// Static mode: binary search insert index
								var role = ResolveRoleDisplay(screen, kdsSetting);
								var mode = role != null && !string.IsNullOrWhiteSpace(role.SortOrderMode)
									&& !string.Equals(role.SortOrderMode, SortDefaults.NoSort, StringComparison.OrdinalIgnoreCase);
								// True when the role names a real sort mode. Otherwise the old
								// index is reused, but only while it is still within range, since
								// finalizing may have shortened the list; else the order goes
								// last.
								var insertIndex = mode
									? FindSortInsertIndex(screenOrders, filtered, screen, kdsSetting)
									: (existingIndex >= 0 && existingIndex <= screenOrders.Count)
										? existingIndex
										: screenOrders.Count;
								screenOrders.Insert(insertIndex, filtered);
							}
						}

						// Re-sort for lazy-token modes (needs to see updated state)
						if (!screen.IsDishesView)
						{
							var modeForDynamic = GetSortOrderModeCached(screen, kdsSetting);
							var paramsForDynamic = GetSortOrderParams(screen, kdsSetting);
							var cmp = _sortingEngine.GetComparator(modeForDynamic, paramsForDynamic);
							if (cmp.SupportsDynamicReorder)
							{
								// If the re-sort fails, the list stays in insertion order and the
								// update still goes out.
								try { screenOrders = ApplySorting(screenOrders, screen, kdsSetting); }
								catch (Exception ex)
								{
									PluginContext.Log.Error(
										$"[Sorting] Dynamic re-sort failed in UpdateFast for screen '{screen.Code}': {ex.Message}");
								}
							}
						}

						// Carries the cached version and indicators so that only content changes
						// make the JSON differ.
						var newOrders = BuildScreenResult(screen, screenOrders, cachedScreen.Version, cachedScreen.Indicators);

						// Suppress the notify+version bump when the screen-visible result is
						// unchanged.
						var oldJson = JsonConvert.SerializeObject(cachedScreen);
						var newJson = JsonConvert.SerializeObject(newOrders);
						if (newJson != oldJson)
						{
							newOrders.Version = cachedScreen.Version + 1;
							CachedOrders.AddOrUpdate(screen.Code, newOrders);
							screenUpdated.Add(screen.Code);
						}
					}
				});

				if (screenUpdated.Any())
				{
					_hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
					PluginContext.Log.Info($"UpdateFast by {eventName} for order {changedKitchenOrderId}, screens: {string.Join(", ", screenUpdated)}");
				}
				else
				{
					PluginContext.Log.Info($"UpdateFast: no changes for order {changedKitchenOrderId}");
				}
				// Check if any virtual statuses should be synced to iiko
				if (kitchenOrder != null)
					CheckPendingVirtualStatusSyncs(kdsSetting?.Screens, new Dictionary<Guid, IKitchenOrder> { { changedKitchenOrderId, kitchenOrder } });
			}
		}

		public void UpdateScreen(string eventName, Guid kitchenOrderId, string screenCode = null)
		{
			if (eventName == null)
			{
				throw new ArgumentNullException(nameof(eventName));
			}

			lock (_updateLock)
			{
				var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(kitchenOrderId);

				// A missing kitchen order returns at once and leaves every screen as it is.
				if (kitchenOrder == null)
				{
					return;
				}

				var skipOrders = _orderBumpStorage?.GetData() ?? new List<BumpOrderRecord>();
				var skipItems = _itemBumpStorage?.GetData() ?? new List<BumpItemRecord>();
				var kdsSetting = _settingsService.GetCached();
				var cachedPackedStatus = _restaurantCache.PackedStatusOnCookingEnabled;

				var screenUpdated = new List<string> { };

				// Build queue code lookup once per UpdateScreen call
				var queueCodeLookup = kdsSetting?.BuildQueueCodeLookup() ?? new Dictionary<Guid, string>();

				// A null screenCode means all screens.
				kdsSetting?.Screens
					.Where(x => screenCode == null || screenCode == x.Code)
					.ToList()
					.ForEach(screen =>
					{
						if (screen.Updating)
						{
							return;
						}

						WebKDSScreen cachedScreen;
						CachedOrders.TryGetValue(screen.Code, out cachedScreen);

						if (cachedScreen == null)
						{
							return;
						}

						var screenSkipOrders = skipOrders.Where(x => x.ScreenCode == screen.Code).ToList();
						var screenSkipItems = skipItems.Where(x => x.ScreenCode == screen.Code).ToList();
						var filter = _screenSelectionService.GetFilterByCode(screen.Code);

						// Extract this screen's queue codes for balancing filter
						var screenQueueCodes = BuildScreenQueueCodes(screen, queueCodeLookup);

						UnbumpRevived(kitchenOrder, screen.Code, screenSkipOrders);

						// Snapshot taken before the cached screen is changed in place below. Later
						// changes are compared against it.
						var screenBody = JsonConvert.SerializeObject(cachedScreen);

						// This is the cached list itself, so the removal, replacement or addition
						// below changes the cache directly.
						var screenOrders = cachedScreen.Orders;
						var index = screenOrders.FindIndex(x => x.Id == kitchenOrderId);
						if(index < 0 && !_screenActivityService.IsScreenActive(screen.Code))
							return;

						if (screenSkipOrders.Any(x => x.OrderId == kitchenOrder.Id))
						{
							RemoveDynamicSortOrder(screen.Code, kitchenOrder.Id);
							// A brand-new order deferred by the on-demand catch-up isn't in the
							// cache — removing it is a no-op; leave a fully-bumped order absent.
							if (index >= 0)
							{
								screenOrders.RemoveAt(index);
								cachedScreen.Orders = screenOrders;
								RememberScreenOrders(screen.Code, screenOrders);
								cachedScreen.Dishes = _dishesViewBuilder.Build(screen, screenOrders);
								if (JsonConvert.SerializeObject(cachedScreen) != screenBody)
								{
									screenUpdated.Add(screen.Code);
									// Raised after the comparison, so the version itself never
									// causes a difference.
									cachedScreen.Version++;
									CachedOrders.AddOrUpdate(screen.Code, cachedScreen);
								}
							}
						}
						else
						{
							var currentOrder = cachedScreen.Orders?.FirstOrDefault(o => o.Id == kitchenOrder.Id);
							var kitchenOrderView = _orderFactory.CreateKitchenOrder(kitchenOrder, null, screen, cachedPackedStatus, currentOrder);

							// Assign virtual order status before item filtering
							AssignVirtualOrderStatus(kitchenOrderView, screen, kitchenOrder);

							// Apply item filter BEFORE balancing — predicates operate on the full item set
							var filtered = _screenRenderService.ProjectOrderForScreen(kitchenOrderView, screen);
							bool emptiedByBalancing = false;
							if (filtered != null)
							{
								emptiedByBalancing = ApplyBalancingFilter(filtered, screenQueueCodes);
							}

							// Replaces a shown order that is still kept, adds a new kept order, or
							// removes a shown order that is no longer kept. A null projection
							// always fails the keep check.
							if (index >= 0 && ShouldKeepOrderForScreen(filtered, filter, emptiedByBalancing))
							{
								screenOrders[index] = filtered;
							}
							else if (index < 0 && ShouldKeepOrderForScreen(filtered, filter, emptiedByBalancing))
							{
								screenOrders.Add(filtered);
							}
							else if (index >= 0)
							{
								screenOrders.RemoveAt(index);
							}

							// Bump / screen / payment policy — see UpdateFast.
							screenOrders = FinalizeOrdersForScreen(screenOrders, filter, screen, screenSkipItems);

							// Apply sort for key-based modes (these need all projected orders)
							screenOrders = ApplySorting(screenOrders, screen, kdsSetting);

							cachedScreen.Orders = screenOrders;
							RememberScreenOrders(screen.Code, screenOrders);
							cachedScreen.Dishes = _dishesViewBuilder.Build(screen, screenOrders);

							if (JsonConvert.SerializeObject(cachedScreen) != screenBody)
							{
								screenUpdated.Add(screen.Code);
								cachedScreen.Version++;
								CachedOrders.AddOrUpdate(screen.Code, cachedScreen);
							}
						}
					});

				if (screenUpdated.Any())
				{
					_hubContext.Clients.All.WebKDSScreenUpdated(screenUpdated);
					PluginContext.Log.Info($"UpdateScreen by {eventName} for screens {string.Join(", ", screenUpdated)}");
				}
				else
				{
					PluginContext.Log.Info("Skip update");
				}
			}
		}

		public void ForceNotifyScreen(string eventName, string screenCode)
		{
			if (eventName == null)
			{
				throw new ArgumentNullException(nameof(eventName));
			}
			if (screenCode == null)
			{
				throw new ArgumentNullException(nameof(screenCode));
			}

			lock (_updateLock)
			{
				WebKDSScreen cachedScreen;
				if (!CachedOrders.TryGetValue(screenCode, out cachedScreen) || cachedScreen == null)
				{
					return;
				}

				// Raises the version without changing content, so clients accept the next fetch of
				// the same render.
				cachedScreen.Version++;
				_hubContext.Clients.All.WebKDSScreenUpdated(new List<string> { screenCode });
				PluginContext.Log.Info($"ForceNotifyScreen by {eventName} for screen {screenCode}");
			}
		}

		/// <summary>
		/// Recalculate and broadcast the kitchen indicators for all screens.
		///
		/// Unlike the full/partial update methods this does NOT rebuild and re-render
		/// the screens' orders — the indicators are a read-only aggregate over the
		/// current kitchen orders. Instead the counters for every screen are computed
		/// in a single pass over the kitchen orders, then each counter is compared with
		/// what is currently cached/broadcast and changes are pushed through the
		/// existing "screen updated" hub event.
		///
		/// Runs under the same lock as the other updates — the kitchen-order snapshot is
		/// read inside the lock, so it is always consistent with the cached screens.
		/// Screens whose counters did not change are left untouched (no push, no version
		/// bump), keeping the update cheap when called frequently.
		/// </summary>
		public void UpdateIndicators(string eventName)
		{
			if (eventName == null)
			{
				throw new ArgumentNullException(nameof(eventName));
			}

			try
			{
				lock (_updateLock)
				{
					var kdsSetting = _settingsService.GetCached();
					// The "not configured" message is logged once. The flag is reset below as soon
					// as screens exist.
					if (kdsSetting?.Screens == null || kdsSetting.Screens.Count == 0)
					{
						if (!_indicatorsNoSettingsLogged)
						{
							_indicatorsNoSettingsLogged = true;
							PluginContext.Log.Info(
								$"[KitchenIndicators] UpdateIndicators by {eventName}: screens are not configured yet - skipped.");
						}
						return;
					}

					_indicatorsNoSettingsLogged = false;

					// Single pass over the kitchen orders for every indicator-enabled screen.
					Dictionary<string, KitchenIndicatorsDto> byScreen;
					try
					{
						var kitchenOrders = PluginContext.Operations.GetKitchenOrders(false);
						byScreen = RecalculateIndicators(kitchenOrders, kdsSetting);
					}
					catch (Exception ex)
					{
						PluginContext.Log.Error(
							$"[KitchenIndicators] UpdateIndicators by {eventName}: failed to load kitchen orders: {ex}");
						// If the kitchen orders cannot be loaded, each indicator screen is shown
						// as not available instead of keeping old counters.
						byScreen = BuildNotAvailableIndicators(kdsSetting);
					}

					var updatedScreens = new List<string>();
					int screensWithoutCache = 0;

					foreach (var screen in kdsSetting.Screens)
					{
						if (screen == null || string.IsNullOrEmpty(screen.Code))
						{
							continue;
						}

						// Screens not yet rendered are counted and skipped. UpdateFull adds their
						// indicators when it creates their cache entry.
						if (!CachedOrders.TryGetValue(screen.Code, out var cachedScreen) || cachedScreen == null)
						{
							screensWithoutCache++;
							continue;
						}

						var newIndicators = GetIndicatorsForScreen(byScreen, screen.Code);

						// No-change detection: compare the freshly calculated counters with
						// what is currently cached for this screen.
						if (AreIndicatorsEqual(cachedScreen.Indicators, newIndicators))
						{
							continue;
						}

						cachedScreen.Indicators = newIndicators;
						// The indicators are changed on the cached object directly; no new
						// WebKDSScreen is built.
						cachedScreen.Version++; // make the clients' version guard accept the new snapshot
						updatedScreens.Add(screen.Code);
					}

					if (updatedScreens.Count > 0)
					{
						_hubContext.Clients.All.WebKDSScreenUpdated(updatedScreens);
						// Set after a push, so the next call with nothing to push logs "up to
						// date" once and then stays quiet.
						_indicatorsHadChanges = true;

						if (screensWithoutCache > 0)
						{
							PluginContext.Log.Info(
								$"[KitchenIndicators] UpdateIndicators by {eventName}: {screensWithoutCache} screen(s) have no cache entry yet - will be filled on the next full update.");
						}

						PluginContext.Log.Info(
							$"[KitchenIndicators] UpdateIndicators by {eventName}: values changed for {updatedScreens.Count} screen(s) " +
							$"({string.Join(", ", updatedScreens)}) - clients notified.");
					}
					else if (_indicatorsHadChanges)
					{
						_indicatorsHadChanges = false;
						PluginContext.Log.Info(
							$"[KitchenIndicators] UpdateIndicators by {eventName}: values are up to date, no changes to push.");
					}
				}
			}
			catch (Exception ex)
			{
				// The outer catch means this method never throws to its caller.
				PluginContext.Log.Error($"[KitchenIndicators] UpdateIndicators by {eventName} failed: {ex}");
			}
		}

		private static Dictionary<string, KitchenIndicatorsDto> BuildNotAvailableIndicators(KdsSettingsData settings)
		{
			var result = new Dictionary<string, KitchenIndicatorsDto>(StringComparer.Ordinal);

			foreach (var screen in settings.Screens)
			{
				if (screen == null || string.IsNullOrEmpty(screen.Code))
				{
					continue;
				}

				if (!KitchenIndicatorsService.ShowsIndicators(screen, settings))
				{
					continue;
				}

				// The window is truncated to whole minutes, e.g. 90.5 minutes gives 90.
				result[screen.Code] = KitchenIndicatorsDto.Unavailable(
					(int)KitchenIndicatorsService.Window.TotalMinutes);
			}

			return result;
		}

		// Thin wrapper that delegates to KitchenIndicatorsService.
		private Dictionary<string, KitchenIndicatorsDto> RecalculateIndicators(
			IEnumerable<IKitchenOrder> kitchenOrders,
			KdsSettingsData settings)
		{
			try
			{
				// A null result is treated as "no screen has indicators".
				return _indicatorsService.Recalculate(kitchenOrders, settings, DateTime.UtcNow)
					?? new Dictionary<string, KitchenIndicatorsDto>(StringComparer.Ordinal);
			}
			catch (Exception ex)
			{
				// Second line of defence so this method never throws; an explicit
				// "Not Available" snapshot is returned instead.
				PluginContext.Log.Warn(
					$"[KitchenIndicators] Unexpected recalculation failure: {ex}");
				return BuildNotAvailableIndicators(settings);
			}
		}

		private static bool AreIndicatorsEqual(KitchenIndicatorsDto left, KitchenIndicatorsDto right)
		{
			if (ReferenceEquals(left, right))
			{
				return true;
			}

			if (left == null || right == null)
			{
				return false;
			}

			// Equality by serialized content. It compares values, not references, for the DTO's
			// serialized properties.
			return JsonConvert.SerializeObject(left) == JsonConvert.SerializeObject(right);
		}

		/// <summary>
		/// The order of steps matters. Cancelled orders are filtered first. Bumped items are then
		/// removed in place before the order filter runs. Status and payment policy are recomputed
		/// on the remaining items. Empty orders are dropped last.
		/// </summary>
		private List<KitchenOrder> FinalizeOrdersForScreen(List<KitchenOrder> orders,
			ScreenFilterSettings filter,
			KdsScreenDto screen,
			List<BumpItemRecord> screenSkipItems)
		{
            // A fully cancelled order is dropped unless it was already visible on this screen.
            orders = orders
                .Where(order => !IsFullyCancelled(order) || WasVisibleOnScreen(order.Id, screen.Code))
                .ToList();

			orders.ForEach(order => _screenRenderService.ApplySkipItemsFilter(order, screenSkipItems));
			orders = _orderFilterService.Apply(
				orders,
				filter,
				null,
				order => order.OrderTypeId,
				order => order.OriginName,
				false,
				screen
			).ToList();

			orders.ForEach(order =>
			{
				_orderFactory.RecalculateOrderStatus(order, screen, null);
				BumpPaymentPolicy.Apply(order, screen);
			});

			// No emptiedByBalancing flag here. Orders emptied only by bumped items are kept when
			// ShowEmptyOrders is on.
			return orders
				.Where(order => ShouldKeepOrderForScreen(order, filter))
				.ToList();
		}

		private bool WasVisibleOnScreen(Guid orderId, string screenCode)
		{
			HashSet<Guid> ids;
			// Based on the last set stored by RememberScreenOrders, which is the previous render
			// of this screen.
			return _visibleOrderIdsByScreen.TryGetValue(screenCode, out ids) && ids.Contains(orderId);
		}

		/// <summary>
		/// Fully cancelled means the base order has status Deleted, or every kitchen item is
		/// Deleted. An order with no items or no source never counts.
		/// </summary>
		private static bool IsFullyCancelled(KitchenOrder order)
		{
			var ko = order.SourceKitchenOrder;
			if (ko == null)
			{
				return false;
			}

			if (ko.BaseOrderId != Guid.Empty)
			{
				var baseOrder = PluginContext.Operations.TryGetOrderById(ko.BaseOrderId);
				if (baseOrder?.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted)
				{
					return true;
				}
			}

			// A null Items collection compares as not greater than 0, so the method returns false.
			if (ko.Items?.Count > 0)
			{
				return ko.Items.All(item => item.Deleted);
			}

			return false;
		}

		private void RememberScreenOrders(string screenCode, IEnumerable<KitchenOrder> orders)
		{
			var ids = new HashSet<Guid>(orders.Select(order => order.Id));
			HashSet<Guid> existing;
			// Stores to SQLite only when the set actually differs. The set is replaced, not
			// merged, so an order that leaves the screen stops counting as visible.
			if (_visibleOrderIdsByScreen.TryGetValue(screenCode, out existing) && existing.SetEquals(ids))
				return;
			_visibleOrderIdsByScreen[screenCode] = ids;
			_sqliteStorage.SaveScreenOrders(screenCode, ids);
		}

		private void UnbumpRevived(IKitchenOrder kitchenOrder, string screenCode, List<BumpOrderRecord> screenSkipOrders)
		{
			if (kitchenOrder == null) return;
			var bumpRecord = screenSkipOrders.FirstOrDefault(x => x.OrderId == kitchenOrder.Id);
			if (bumpRecord == null) return;

			if (kitchenOrder.Items != null)
			{
				// A bumped order comes back when any item is neither deleted nor Served. If only
				// served or deleted items remain, it stays bumped.
				bool hasActiveUnserved = kitchenOrder.Items.Any(item =>
					!item.Deleted && item.ProcessingStatus != KitchenOrderItemProcessingStatus.Served);

				if (hasActiveUnserved)
				{
					_orderBumpStorage.RemoveData(kitchenOrder.Id, screenCode);
					// Removed from the caller's list too, so later filtering in the same pass lets
					// the order through.
					screenSkipOrders.Remove(bumpRecord);
					_virtualStatusService.RemoveVirtualStatus(kitchenOrder.Id, screenCode);
					PluginContext.Log.Info($"Unbumped revived order {kitchenOrder.Id} on screen {screenCode}: order has new active (non-Served) items");
				}
			}
		}

		/// <summary>
		/// Gets queue codes for items that should be displayed on this screen.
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
				// Queues missing from the lookup are ignored. If none match, the set is empty and
				// balancing is skipped for this screen.
				if (queueCodeLookup.TryGetValue(queueGuid, out var code))
				{
					queueCodes.Add(code);
				}
			}

			return queueCodes;
		}

		/// <summary>
		/// Sets order.Items to only items assigned to one of the queue codes.
		/// Returns true if items were present but none survived for this screen.
		/// </summary>
		private bool ApplyBalancingFilter(KitchenOrder order, HashSet<string> screenQueueCodes)
		{
			// Empty orders are already empty, not balancing-emptied.
			if (order?.Items == null || order.Items.Length == 0)
			{
				return false;
			}

			// No assignments for this screen → balancer has nothing to say; show all items.
			if (screenQueueCodes == null || screenQueueCodes.Count == 0)
			{
				return false;
			}

			// With balancing off, the item list is left as it is.
			if (!_balancerService.IsEnabled)
			{
				return false;
			}

			var filteredItems = new List<KitchenOrderItem>();
			bool wasPresent = false;

			foreach (var item in order.Items)
			{
				if (item == null)
				{
					continue;
				}

				if (IsItemAssignedToScreen(order.Id, item, screenQueueCodes))
				{
					filteredItems.Add(item);
				}
				else
				{
					wasPresent = true;
				}
			}

			// Replaces the projected order's item array in place.
			order.Items = filteredItems.ToArray();
			return wasPresent && filteredItems.Count == 0;
		}

		private bool IsItemAssignedToScreen(Guid orderId, KitchenOrderItem item, HashSet<string> screenQueueCodes)
		{
			var assigned = _balancerService.GetAssignedQueueCodes(orderId, item.Id);
			// An item with no assignment is shown on every screen.
			if (assigned == null || assigned.Count == 0)
			{
				// no assignments for this item — treat as all-visible
				return true;
			}
			foreach (var code in assigned)
			{
				if (screenQueueCodes.Contains(code))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Assigns the virtual order status before item filtering.
		/// Called for each order on each screen during updates.
		/// </summary>
		private void AssignVirtualOrderStatus(KitchenOrder baseOrder, KdsScreenDto screen, IKitchenOrder kitchenOrder)
		{
			// Virtual statuses apply only to screens with order status predicates.
			if (baseOrder == null || !screen.HasOrderStatusPredicates || kitchenOrder == null)
				return;

			baseOrder.VirtualOrderStatus = _virtualStatusService.InitializeIfNeeded(
				baseOrder.Id, screen.Code, kitchenOrder.ProcessingStatus, screen.OrderStatusPredicates);
		}

		/// <summary>
		/// Checks for orders with pending virtual status syncs and attempts to sync them.
		/// </summary>
		private void CheckPendingVirtualStatusSyncs(List<KdsScreenDto> screens, IDictionary<Guid, IKitchenOrder> kitchenOrdersCache = null)
		{
			if (screens == null) return;

			foreach (var screen in screens)
			{
				if (!screen.HasOrderStatusPredicates) continue;

				var pending = _virtualStatusService.GetPendingSyncOrders(screen.Code, screen.OrderStatusPredicates);
				foreach (var (orderId, _) in pending)
				{
					// Look in the caller's snapshot first (already loaded this tick),
					// fall back to the plugin cache for events outside a full tick
					IKitchenOrder kitchenOrder = null;
					if (kitchenOrdersCache != null)
						kitchenOrdersCache.TryGetValue(orderId, out kitchenOrder);
					if (kitchenOrder == null)
						kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);

					if (kitchenOrder == null)
					{
						// An order that no longer exists loses its virtual status on this screen.
						_virtualStatusService.RemoveVirtualStatus(orderId, screen.Code);
						continue;
					}

					_virtualStatusService.TrySyncToIiko(orderId, screen.Code, screen, kitchenOrder, null, screens);
				}
			}
		}

		/// <summary>
		/// Applies screen-level sorting to an already-projected list of orders.
		/// Safety-net wrappers (try/catch) around the sort calls: if SortingEngine.Sort() throws
		/// for ANY reason, the orders are returned as they came in, with an error log.
		/// </summary>
		private List<KitchenOrder> ApplySorting(List<KitchenOrder> orders, KdsScreenDto screen, KdsSettingsData kdsSetting)
		{
			// A null list becomes a new empty list, so callers can always assign the result.
			if (orders == null)
			{
				return new List<KitchenOrder>();
			}

			var role = ResolveRoleDisplay(screen, kdsSetting);
			// noSort / empty mode = no sorting; return the orders as-is.
			if (role == null || string.IsNullOrWhiteSpace(role.SortOrderMode)
				|| string.Equals(role.SortOrderMode, SortDefaults.NoSort, StringComparison.OrdinalIgnoreCase))
			{
				return orders;
			}

			// Skip sorting for dishes view (flat list, no orders to sort).
			if (screen == null || screen.IsDishesView)
			{
				return orders;
			}

			// Hot path (touched on every live order/item update): sort mode is cached per screen.
			var mode = GetSortOrderModeCached(screen, kdsSetting);
			var modeParams = GetSortOrderParams(screen, kdsSetting);
			var comparator = _sortingEngine.GetComparator(mode, modeParams);

			// Per-pass flag for byVipCourse: lets the comparator only probe
			// per-order Course values when at least one candidate has Course==0.
			ComputeHasVipCourseForScreen(orders);

			// Dynamic reorder path: lazy-token based sort
			if (comparator.SupportsDynamicReorder)
			{
				try
				{
					var state = GetOrCreateDynamicSortState(screen.Code);
					var sorted = _sortingEngine.Sort(orders, comparator, state);
					// The dynamic result is passed through the queue manager. If it fails, the
					// static sort below runs instead.
					return _queueManager.ReplaceWithPreSorted(screen.Code, sorted);
				}
				catch (Exception ex)
				{
					PluginContext.Log.Error(
						$"[Sorting] Dynamic sort failed for screen '{screen.Code}': {ex.Message}. Falling back to static path.");
					// Fall through to static sort below
				}
			}

			// Print times are computed only for this mode, and only just before the static sort.
			if (string.Equals(mode, SortDefaults.ByFirstPrintTime, StringComparison.OrdinalIgnoreCase))
			{
				try { ComputeMinPrintTimeForScreen(orders, screen); }
				catch (Exception ex)
				{
					PluginContext.Log.Error(
						$"[Sorting] ComputeMinPrintTimeForScreen failed for screen '{screen.Code}': {ex.Message}");
				}
			}

			try
			{
				return _sortingEngine.Sort(orders, comparator);
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(
					$"[Sorting] Failed to sort orders for screen '{screen.Code}' with mode '{mode}': {ex.Message}");
				// On failure, the orders are returned in the order they arrived.
				return orders;
			}
		}

		/// <summary>
		/// Gets the cached sort order mode for a screen, computing it if not cached
		/// this pass.
		/// </summary>
		private string GetSortOrderModeCached(
			KdsScreenDto screen,
			KdsSettingsData kdsSetting)
		{
			// A null screen shares the "_global" slot. Entries live until the next
			// ClearSortModeCache call.
			var cacheKey = screen?.Code ?? "_global";
			if (!_sortModeCache.TryGetValue(cacheKey, out var cached))
			{
				cached = SortDefaults.GetSortOrderMode(ResolveRoleDisplay(screen, kdsSetting));
				_sortModeCache[cacheKey] = cached;
			}
			return cached;
		}

		/// <summary>
		/// Clears per-screen sort mode caches. Called at the start of UpdateFull and
		/// UpdateBatch so the cache is fresh each pass.
		/// </summary>
		private void ClearSortModeCache()
		{
			_sortModeCache.Clear();
		}

		private int FindSortInsertIndex(
			List<KitchenOrder> sorted,
			KitchenOrder newOrder,
			KdsScreenDto screen,
			KdsSettingsData kdsSetting)
		{
			// noSort / empty mode = no re-sorting; append as-is.
			var role = ResolveRoleDisplay(screen, kdsSetting);
			if (role == null || string.IsNullOrWhiteSpace(role.SortOrderMode)
				|| string.Equals(role.SortOrderMode, SortDefaults.NoSort, StringComparison.OrdinalIgnoreCase)
				|| newOrder == null)
			{
				// A null list gives index 0, which is the same as appending to an empty list.
				return sorted?.Count ?? 0;
			}

			if (screen == null || screen.IsDishesView)
			{
				return sorted?.Count ?? 0;
			}

			var mode = GetSortOrderModeCached(screen, kdsSetting);
			var modeParams = GetSortOrderParams(screen, kdsSetting);
			var comparator = _sortingEngine.GetComparator(mode, modeParams);

			// Only the new order's flags are set here. Orders already in the list keep the values
			// they carry.
			ComputeHasVipCourseForScreen(new[] { newOrder });
			if (string.Equals(mode, SortDefaults.ByFirstPrintTime, StringComparison.OrdinalIgnoreCase))
			{
				try { ComputeMinPrintTimeForScreen(new List<KitchenOrder> { newOrder }, screen); }
				catch (Exception ex)
				{
					PluginContext.Log.Error(
						$"[Sorting] ComputeMinPrintTimeForScreen failed for screen '{screen.Code}': {ex.Message}");
				}
			}

			try
			{
				return _sortingEngine.FindInsertIndex(sorted, newOrder, comparator);
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(
					$"[Sorting] FindInsertIndex failed: {ex.Message}");
				return sorted?.Count ?? 0;
			}
		}

		/// <summary>
		/// Computes Order.MinPrintTimeForScreen as the per-screen minimum of
		/// each order's non-deleted items' PrintTime, picking only items routed
		/// to one of the screen's MainItemPredicates' production places.
		/// For screens without predicates, the fallback is items without
		/// KitchenId (no kitchen routing).
		/// </summary>
		internal static void ComputeMinPrintTimeForScreen(
			List<KitchenOrder> orders,
			KdsScreenDto screen)
		{
			if (orders == null || orders.Count == 0) return;

			// Production places equal to Guid.Empty are ignored. If every predicate has one, the
			// list is empty and the rule for items without a KitchenId applies.
			var screenKitchens = screen?.Display?.MainItemPredicates
					?.Select(p => p.ProductionPlace)
					.Where(id => id != Guid.Empty)
					.Distinct()
					.ToList();

			foreach (var order in orders)
			{
				if (order?.Items == null)
				{
					if (order != null) order.MinPrintTimeForScreen = null;
					continue;
				}

				DateTime? min = null;
				foreach (var item in order.Items)
				{
					if (item == null || item.Deleted) continue;

					if (screenKitchens != null && screenKitchens.Count > 0)
					{
						if (!item.KitchenId.HasValue || !screenKitchens.Contains(item.KitchenId.Value))
							continue;
					}
					else if (item.KitchenId.HasValue)
					{
						continue; // screen has no predicates → items without KitchenId only
					}

					if (!item.PrintTime.HasValue) continue;
					if (!min.HasValue || item.PrintTime.Value < min.Value)
						min = item.PrintTime.Value;
				}
				// Example: items on this screen's kitchens printed at t+5 min and t+2 min give t+2
				// min. An item on another kitchen or without a print time is ignored. If nothing
				// qualifies, the value is null.
				order.MinPrintTimeForScreen = min;
			}
		}

		/// <summary>
		/// Sets KitchenOrder.HasVipCourseForScreen for each order in the batch:
		/// true iff at least one non-deleted, non-separate item has Course==0.
		///
		/// Computed once per pass and before each FindInsertIndex call, never
		/// inside the comparator hot path, so the comparator does not probe
		/// Course per pairwise comparison.
		/// </summary>
		internal static void ComputeHasVipCourseForScreen(
			IEnumerable<KitchenOrder> orders)
		{
			if (orders == null) return;

			foreach (var order in orders)
			{
				if (order == null) continue;
				// Example: one non-deleted, non-separate item with Course 0 sets true. A deleted
				// Course 0 item alone leaves it false.
				order.HasVipCourseForScreen = order.Items != null
					&& order.Items.Any(item => item != null
						&& !item.Deleted
						&& !item.IsSeparate
						&& item.Course == KitchenOrderItem.VipCourse);
			}
		}

		private static RoleDisplaySettings ResolveRoleDisplay(
			KdsScreenDto screen,
			KdsSettingsData kdsSetting)
		{
			// No role, or no roles configured, gives null, and the callers treat that as noSort.
			if (screen?.RoleGuid == null || kdsSetting?.Roles == null)
				return null;

			kdsSetting.Roles.TryGetValue(screen.RoleGuid.Value, out var role);
			return role?.Display;
		}

		private string GetSortOrderParams(
			KdsScreenDto screen,
			KdsSettingsData kdsSetting)
		{
			return SortDefaults.GetSortOrderParams(ResolveRoleDisplay(screen, kdsSetting));
		}

		/// <summary>
		/// Unlike the sort mode cache, this state lasts across calls, one per screen code.
		/// </summary>
		private ByStatusTimeSortState GetOrCreateDynamicSortState(string screenCode)
		{
			if (!_dynamicSortStates.TryGetValue(screenCode, out var state))
			{
				state = new ByStatusTimeSortState();
				_dynamicSortStates[screenCode] = state;
			}

			return state;
		}

		/// <summary>
		/// Drops a bumped or removed order from the screen's dynamic sort state. A screen without
		/// state is ignored.
		/// </summary>
		private void RemoveDynamicSortOrder(string screenCode, Guid orderId)
		{
			if (_dynamicSortStates.TryGetValue(screenCode, out var state))
			{
				state.Remove(orderId);
			}
		}

		private void ClearDynamicSortState(string screenCode)
		{
			if (_dynamicSortStates.TryGetValue(screenCode, out var state))
			{
				state.Clear();
			}
		}
	}
}
