/*
 * Routes bump actions from WebKDS screens to kitchen operations and decides whether a bump is
 * blocked by payment. BumpItem first offers the bump to the optional multi-workshop service
 * through TryMultiWorkshopBump. If that path declines, BumpItem resolves the order from the
 * per-screen order cache held by the screen update service, falling back to PluginContext. It then
 * picks a target status from the screen's cached settings and writes it through the kitchen
 * operation dispatcher. GetBumpBlockReason reads the same cache and settings to explain a payment
 * block, returning null when nothing blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Фоновая задача с оповещениями. Связывает основную логику плагина на кухне и обновления оболочки (html/css/js)
    /// </summary>
    public partial class FrontEventService
    {
        private readonly IOrderBumpStorageManager _orderBumpStorage;
        private readonly IItemBumpStorageManager _itemBumpStorage;
        private readonly IScreenUpdateService _screenUpdateService;
        private readonly ISettingsService _settingsService;
        private readonly IRestaurantCacheService _restaurantCache;
        private readonly VirtualStatusService _virtualStatusService;
        private readonly Converters.IStatusMappingService _statusMapper;
        /// <summary>
        /// Путь записи статусов позиций на кухню (<c>ChangeItemsStatus</c>).
        /// </summary>
        private readonly IKitchenOperationDispatcher _opsDispatcher;
        /// <summary>
        /// Optional dependency; when it is null, TryMultiWorkshopBump returns false and every bump
        /// takes the plain path.
        /// </summary>
        private readonly MultiWorkshopService _multiWorkshop;
        private readonly OrderBumpUndoRegistry _orderBumpUndo = new OrderBumpUndoRegistry();

        /// <summary>
        /// Only statusMapper and opsDispatcher are null-checked here; the other services are stored
        /// as given, and multiWorkshop may be omitted entirely.
        /// </summary>
        public FrontEventService(
            IOrderBumpStorageManager bumpStorage,
            IItemBumpStorageManager itemStorage,
            IScreenUpdateService screenUpdateService,
            ISettingsService settingsService,
            IRestaurantCacheService restaurantCache,
            VirtualStatusService virtualStatusService,
            Converters.IStatusMappingService statusMapper,
            IKitchenOperationDispatcher opsDispatcher,
            MultiWorkshopService multiWorkshop = null)
        {
            _orderBumpStorage = bumpStorage;
            _itemBumpStorage = itemStorage;
            _screenUpdateService = screenUpdateService;
            _settingsService = settingsService;
            _restaurantCache = restaurantCache;
            _virtualStatusService = virtualStatusService;
            _statusMapper = statusMapper ?? throw new ArgumentNullException(nameof(statusMapper));
            _opsDispatcher = opsDispatcher ?? throw new ArgumentNullException(nameof(opsDispatcher));
            _multiWorkshop = multiWorkshop;
        }

        /// <summary>
        /// Бамп через многоцеховой сервис, если он подключён.
        /// </summary>
        /// <param name="screenCode">Код экрана бампа.</param>
        /// <param name="kind">item/modifier/order.</param>
        /// <returns>true, если многоцеховой путь обработал бамп.</returns>
        private bool TryMultiWorkshopBump(
            Guid orderId, string screenCode, string kind, Guid? itemId, int? course, Guid? operationId,
            ICredentials credentials)
        {
            if (_multiWorkshop == null)
            {
                return false;
            }

            // Null when the screen has no cached entry or the order is not on it, so the guard and
            // the order shape below must both handle a missing order.
            KitchenOrder cachedForGuard = _screenUpdateService.CachedOrders
                .TryGetValue(screenCode, out var guardScreen)
                ? guardScreen?.Orders?.FirstOrDefault(o => o.Id == orderId)
                : null;
            // Cancelled orders, deleted items and deleted modifiers are left to the caller's plain
            // path, which for example records a deleted item in BumpItem. For kind "modifier",
            // itemId carries the modifier id. With no cached order, each "?.Any(...) == true" test
            // is false, so the guard does not fire.
            if (cachedForGuard?.KitchenStatus == KDSOrderKitchenStatus.Cancelled
                || kind == "item" && cachedForGuard?.Items?.Any(i => i.Id == itemId && i.Deleted) == true
                || kind == "modifier" && cachedForGuard?.Items?.SelectMany(i => i.Modifiers)
                    .Any(m => m.Id == itemId && m.Deleted) == true)
            {
                return false;
            }
            // An uncached order is passed as a bare shape carrying only its id and an empty item
            // list.
            var orderShape = cachedForGuard
                ?? new KitchenOrder
                {
                    Id = orderId,
                    Items = Array.Empty<KitchenOrderItem>()
                };

            bool plainBumpResult;
            // A false return means the composed path did not take the bump, and the caller
            // continues. The out flag is read only after a true return.
            bool composedBump = _multiWorkshop.TryBump(
                orderId, screenCode, kind, itemId, course, operationId, orderShape,
                credentials, out plainBumpResult);
            if (!composedBump)
            {
                return false;
            }

            // Passes null as the screen code, not screenCode, tagged with the "MultiWorkshop"
            // source.
            _screenUpdateService.UpdateScreen("MultiWorkshop", orderId, null);
            // When the out flag is false, the bumping screen gets a forced notification tagged
            // "MultiWorkshopNoChanges".
            if (!plainBumpResult)
            {
                _screenUpdateService.ForceNotifyScreen("MultiWorkshopNoChanges", screenCode);
            }

            return true;
        }

        /// <summary>
        /// Диагностика причины блокировки бампа по payment filter
        /// </summary>
        public string GetBumpBlockReason(
            Guid orderId, string screenCode, Guid? itemId = null, Guid? modifierId = null)
        {
            // Returns null when the bump is not blocked, or a text reason when it is. Any
            // exception is turned into a blocking message rather than null.
            try
            {
                var settings = _settingsService.GetCached();
                // An unknown screen code falls back to the first configured screen's settings.
                var screenDto = settings?.Screens?.FirstOrDefault(x => x.Code == screenCode)
                             ?? settings?.Screens?.FirstOrDefault();
                if (screenDto?.BumpUnpaidOrders == true) return null;

                var kitchenAgg = _screenUpdateService.CachedOrders.TryGetValue(screenCode, out var screen)
                    ? screen?.Orders?.FirstOrDefault(o => o.Id == orderId)
                    : null;

                var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                IOrder baseOrder = kitchenOrder == null
                    ? null
                    : (kitchenOrder.BaseOrderId == Guid.Empty
                        ? null
                        : PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId));

                // An order counts as empty only if it has at least one item and all of them are
                // deleted. Three deleted items give true, but zero items give "0 > 0", which is
                // false.
                bool isEmptyOrder = kitchenOrder?.Items?.Count > 0 &&
                                    kitchenOrder.Items.All(item => item.Deleted);
                bool isCancelledOrder = kitchenAgg?.KitchenStatus == KDSOrderKitchenStatus.Cancelled;
                // Order-level checks, with no item or modifier id: cancelled, deleted or emptied
                // orders are never blocked.
                if (!itemId.HasValue && !modifierId.HasValue && (isCancelledOrder || baseOrder?.Status == OrderStatus.Deleted || isEmptyOrder))
                {
                    return null;
                }

                if (itemId.HasValue || modifierId.HasValue)
                {
                    var cachedOrder = _screenUpdateService.CachedOrders.TryGetValue(screenCode, out var itemScreen)
                        ? itemScreen?.Orders?.FirstOrDefault(x => x.Id == orderId)
                        : null;

                    if (itemId.HasValue)
                    {
                        var cachedItem = cachedOrder?.Items?.FirstOrDefault(x => x.Id == itemId.Value);
                        if (cachedItem?.SourceCookingItem?.Deleted == true)
                        {
                            return null;
                        }
                    }

                    if (modifierId.HasValue)
                    {
                        var cachedModifier = cachedOrder?.Items?
                            .Where(i => i?.Modifiers != null)
                            .SelectMany(i => i.Modifiers)
                            .FirstOrDefault(m => m != null && m.Id == modifierId.Value);

                        // Only modifiers that are separate or absent from the cache are checked
                        // for deletion. Non-separate cached modifiers fall straight through to the
                        // payment check.
                        if (cachedModifier == null || cachedModifier.IsSeparate)
                        {
                            IKitchenOrderModifierItem sourceModifier = cachedModifier?.SourceModifierItem;

                            // Without a cached source modifier, the kitchen order is searched,
                            // using the cached source order first and then PluginContext.
                            if (sourceModifier == null)
                            {
                                var sourceKitchenOrder = cachedOrder?.SourceKitchenOrder
                                    ?? PluginContext.Operations.TryGetKitchenOrderById(orderId);
                                if (sourceKitchenOrder != null)
                                {
                                    sourceModifier = FindKitchenOrderModifier(
                                        sourceKitchenOrder, modifierId.Value, out _);
                                }
                            }

                            if (sourceModifier != null && (sourceModifier.Deleted || cachedModifier?.Deleted == true))
                            {
                                return null;
                            }
                        }
                    }
                }

                // Here BumpUnpaidOrders is false or unset, because true already returned above, so
                // the first argument passed is false.
                bool? paymentStatus = BumpPaymentPolicy.GetPaymentStatus(baseOrder);
                bool blocked = BumpPaymentPolicy.IsBlocked(
                    screenDto?.BumpUnpaidOrders ?? false,
                    paymentStatus,
                    false);

                if (!blocked)
                {
                    return null;
                }
                // A blocked bump still yields null when the kitchen order cannot be found, so no
                // order number is available for the message.
                if (kitchenOrder == null)
                {
                    return null;
                }
                // A missing base order means payment could not be read, which gets its own message
                // instead of the paid and total sums.
                if (baseOrder == null)
                {
                    return "Order #" + kitchenOrder.Number + " payment status is unavailable";
                }
                return "Order #" + kitchenOrder.Number + " is not fully paid " +
                       "(paid=" + baseOrder.ProcessedPaymentsSum + ", total=" + baseOrder.ResultSum + ")";
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("GetBumpBlockReason error for order " + orderId + ": " + ex.Message);
                return "Order action is blocked because payment status could not be verified";
            }
        }

        /// <summary>
        /// Бамп блюда
        /// </summary>
        /// <param name="orderId">Идентификатор заказа</param>
        /// <param name="itemId">Идентификатор блюда</param>
        /// <param name="screenCode">Код WebKDS-экрана</param>
        /// <param name="credentials">Credentials пользователя KDS-плагина</param>
        /// <param name="operationId">Идентификатор действия UI</param>
        public void BumpItem(
            Guid orderId, Guid itemId, string screenCode,
            ICredentials credentials = null, Guid? operationId = null)
        {
            try
            {
                // The multi-workshop service gets the first chance, and a handled bump ends here.
                if (TryMultiWorkshopBump(
                    orderId, screenCode, "item", itemId, null, operationId, credentials))
                {
                    return;
                }

                var cachedOrder = _screenUpdateService.CachedOrders.TryGetValue(screenCode, out var screen)
                    ? screen?.Orders?.FirstOrDefault(x => x.Id == orderId)
                    : null;

                // The cached order's source kitchen order is preferred, with PluginContext as the
                // fallback when the order is not cached for this screen.
                var kitchenOrder = cachedOrder?.SourceKitchenOrder
                    ?? PluginContext.Operations.TryGetKitchenOrderById(orderId);

                PluginContext.Log.Info($"Bump item {itemId} {(kitchenOrder?.Number ?? cachedOrder?.Number)} from screen {screenCode}");

                if (kitchenOrder == null)
                {
                    PluginContext.Log.Warn($"Bump: kitchenOrder is not found {orderId}");
                    return;
                }

                var cachedItem = cachedOrder?.Items?.FirstOrDefault(x => x.Id == itemId);
                var sourceCookingItem = cachedItem?.SourceCookingItem;

                // A deleted item is not written to the kitchen. The bump is only recorded in item
                // bump storage with local time, and this screen is refreshed.
                if (sourceCookingItem != null && sourceCookingItem.Deleted)
                {
                    PluginContext.Log.Info($"Deleted OK {kitchenOrder.Number}");
                    _itemBumpStorage.AddData(new BumpItemRecord
                    {
                        OrderId = orderId,
                        ItemId = itemId,
                        ScreenCode = screenCode,
                        DateTime = DateTime.Now
                    });
                    _screenUpdateService.UpdateScreen("BumpItem", kitchenOrder.Id, screenCode);
                    return;
                }

                // Items not found in this screen's cache, and already served items, are skipped
                // with a warning and no status change.
                if (sourceCookingItem == null || sourceCookingItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Served)
                {
                    PluginContext.Log.Warn($"Skip bump. Deleted: {sourceCookingItem?.Deleted ?? cachedItem?.Deleted}. ProcessingStatus:{sourceCookingItem?.ProcessingStatus}");
                    return;
                }

                var processingStatus = sourceCookingItem.ProcessingStatus;

                var screenSettings = _settingsService.GetCached();
                var kdsScreen = screenSettings?.Screens?.FirstOrDefault(x => x.Code == screenCode)
                     ?? screenSettings?.Screens?.FirstOrDefault();

                // Screens with order status predicates do not allow item bumps at all.
                if (kdsScreen?.HasOrderStatusPredicates == true)
                {
                    PluginContext.Log.Info(
                        $"BumpItem: blocked on independent-status screen {screenCode} for item {itemId} (order {kitchenOrder.Number})");
                    return;
                }
                var mainItemPredicates = kdsScreen?.MainItemPredicates;
                if (mainItemPredicates != null)
                {
                    // The kitchen status is derived from the processing status plus whether an
                    // estimated cooking begin time is set. The predicate must match both that
                    // status and the item's production place.
                    var kitchenStatus = processingStatus.MapToWebKitchenStatusInt(sourceCookingItem.EstimatedCookingBeginTime.HasValue);
                    var predicate = mainItemPredicates.FirstOrDefault(x =>
                        x.ProductionPlace == sourceCookingItem.Kitchen?.Id &&
                        x.ShowStatus == (WebKitchenStatus)kitchenStatus);
                    if (predicate != null)
                    {
                        try
                        {
                            // A matching predicate without BumpToStatus changes nothing but still
                            // ends the method at the return below.
                            if (predicate.BumpToStatus != null)
                            {
                                var targetStatus = predicate.BumpToStatus.Value.MapToProcessingStatus();
                                PluginContext.Log.Info(
                                    $"Start bump {sourceCookingItem.Id} from {kitchenStatus}({processingStatus}) to {targetStatus}({predicate.BumpToStatus.Value})");

                                _opsDispatcher.ChangeItemsStatus(
                                    kitchenOrder,
                                    new List<IKitchenOrderCookingItem> { sourceCookingItem },
                                    new List<IKitchenOrderModifierItem>(),
                                    targetStatus,
                                    credentials);

                                // cachedItem is non-null here, because sourceCookingItem was read
                                // from it and checked for null above.
                                if (cachedItem.UnfilteredSeparateModifiers != null)
                                {
                                    // Separate modifiers still visible on the screen, meaning
                                    // those present in cachedItem.Modifiers, are each passed to
                                    // BumpSeparateModifierByPredicate with the same predicate
                                    // list.
                                    foreach (var separateModifier in cachedItem.UnfilteredSeparateModifiers)
                                    {
                                        if (cachedItem.Modifiers.Contains(separateModifier))
                                        {
                                            BumpSeparateModifierByPredicate(
                                                kitchenOrder,
                                                separateModifier,
                                                mainItemPredicates,
                                                credentials);
                                        }
                                    }

                                    // Then every separate modifier that is not cancelled and is
                                    // hidden by the screen filter is written with its own cached
                                    // ProcessingStatus. There is one dispatcher call per distinct
                                    // status value.
                                    foreach (var separateModifierGroup in cachedItem.UnfilteredSeparateModifiers
                                        .Where(x => x != null &&
                                               !cachedItem.Modifiers.Contains(x) &&
                                               x.ModifierState != KitchenOrderModifierState.Cancelled &&
                                               x.ModifierState != KitchenOrderModifierState.CancelledBeforeCooking)
                                        .GroupBy(x => x.ProcessingStatus))
                                    {
                                        _opsDispatcher.ChangeItemsStatus(
                                            kitchenOrder,
                                            new List<IKitchenOrderCookingItem>(),
                                            separateModifierGroup
                                                .Select(x => x.SourceModifierItem)
                                                .ToList(),
                                            separateModifierGroup.Key,
                                            credentials);
                                    }
                                }
                                PluginContext.Log.Info($"Bump order {sourceCookingItem.Id} finished with predicate setting");
                            }
                        }
                        catch (Exception e)
                        {
                            // Rethrown errors reach the outer catch, which logs them a second time
                            // and swallows them unless they are permission or multi-workshop
                            // exceptions.
                            PluginContext.Log.Error($"Bump item ERROR! {sourceCookingItem.Id} {kitchenOrder.Number}, message: {e.Message}");
                            throw;
                        }

                        return;
                    }

                    // With no matching predicate, nothing is dispatched; execution falls through
                    // to the "finished" log below.
                    PluginContext.Log.Warn($"Predicate is not found for item {kitchenOrder.Number} " +
                                           $"ProductionPlace: {sourceCookingItem.Kitchen?.Id} WebKitchenStatus: {(WebKitchenStatus)kitchenStatus}");
                }
                else
                {
                    PluginContext.Log.Warn("mainItemPredicates is empty");
                }
                PluginContext.Log.Info($"Bump {kitchenOrder.Number} finished");
            }
            catch (Exception ex)
            {
                // Permission and multi-workshop failures propagate to the caller. Every other
                // error is only logged, so the caller sees a normal return.
                if (ex is PermissionDeniedException || ex is MultiWorkshopException)
                {
                    throw;
                }

                PluginContext.Log.Error("Error while bumping", ex);
            }
        }
    }
}
