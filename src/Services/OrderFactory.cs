/*
 * Builds the kitchen display's order models from kitchen orders, and later recalculates their
 * status and read-only state. CreateKitchenOrder first looks up the base order. When it finds one,
 * dish and modifier rows come from the order's items, each joined with its kitchen counterpart by
 * base order item id. When it finds none and the all-terminal-groups setting is on, rows come from
 * the kitchen order alone. Row statuses come from KitchenItemStatusMapper, the screen's
 * per-production-place predicates set each row's bump target, read-only and final-state flags, and
 * the order status is folded from the row statuses. RecalculateOrderStatus reruns the order-level
 * part on a model that is already built, either from row statuses or, when the screen has
 * order-status predicates, from the kitchen order's own processing status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Helpers;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Resources;
using Brarovo.Front.Api.WebKDS.Settings;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Holds no mutable state of its own beyond the injected services. Each call builds fresh
    /// models, and the only cache is the templated-modifier dictionary that CreateKitchenOrderItems
    /// creates for one order and passes down to its modifier builds.
    /// </summary>
    public class OrderFactory : IOrderFactory
    {
        /// <summary>
        /// May be null, because the constructor does not check it. CreateKitchenOrder reads it with
        /// a null-conditional, so a missing settings object means the remote fallback is off.
        /// </summary>
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Supplies the currency settings passed into row creation and the relative-modifier
        /// display flag. It also answers whether a kitchen has its own screen, which decides
        /// whether a local modifier can be separate and which modifiers can hold a dish back.
        /// </summary>
        private readonly IRestaurantCacheService _restaurantCache;
        /// <summary>
        /// Source of cached role settings. GetRoleDisplaySettings reads it on every call, so each
        /// color and amount decision uses whatever the cache holds at that moment.
        /// </summary>
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Used only in the independent order-status mode. It converts between kitchen order
        /// processing statuses and KDS order statuses, and it matches predicate statuses against
        /// the current status.
        /// </summary>
        private readonly IStatusMappingService _statusMapper;
        /// <summary>
        /// Asked for a color for every dish and modifier row. The second argument is the role's
        /// show-cooking-place-color flag, which is false when no role settings are found.
        /// </summary>
        private readonly ICookingPlaceColorProvider _cookingPlaceColorProvider;

        /// <summary>
        /// Every dependency except appSettings is required. A null one throws ArgumentNullException
        /// here instead of failing later in the middle of a build.
        /// </summary>
        public OrderFactory(AppSettings appSettings, IRestaurantCacheService restaurantCache, IStatusMappingService statusMapper, ISettingsService settingsService, ICookingPlaceColorProvider cookingPlaceColorProvider)
        {
            _appSettings = appSettings;
            _restaurantCache = restaurantCache ?? throw new ArgumentNullException(nameof(restaurantCache));
            _statusMapper = statusMapper ?? throw new ArgumentNullException(nameof(statusMapper));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _cookingPlaceColorProvider = cookingPlaceColorProvider ?? throw new ArgumentNullException(nameof(cookingPlaceColorProvider));
        }

        /// <summary>
        /// Returns null when kitchenOrder is null, or when no base order is found and the remote
        /// fallback is off; otherwise it returns a fully built model. cachedOrder is the model
        /// built for the same order on an earlier pass, and it is used only to decide the
        /// order-level WithWriteOff flag.
        /// </summary>
        public KitchenOrder CreateKitchenOrder(IKitchenOrder kitchenOrder, IReadOnlyList<IOrder> orders, KdsScreenDto screen, bool packedStatusOnCookingEnabled, KitchenOrder cachedOrder = null)
        {
            if (kitchenOrder == null)
            {
                PluginContext.Log.Warn($"Make order failed. Kitchen order is null");
                return null;
            }

            // The base order is looked up first in the caller's list and then through the plugin
            // operations. An empty BaseOrderId skips both lookups and goes straight to the
            // no-order branch.
            var order = kitchenOrder.BaseOrderId != Guid.Empty
                ? orders?.FirstOrDefault(x => x.Id == kitchenOrder.BaseOrderId)
                  ?? PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId)
                : null;

            if (order == null)
            {
                // A model is built from the kitchen order's own data only when the
                // all-terminal-groups setting is on. The == true comparison treats a null settings
                // object as off, so the result is null.
                if (_appSettings?.ShowKitchenOrdersFromAllTerminalGroups == true)
                {
                    return CreateKitchenOrderFromRemote(kitchenOrder, screen, packedStatusOnCookingEnabled);
                }
                return null;
            }

            // TableNumber uses only the first table, and ClientName the first guest whose name is
            // not blank. ClientsCount counts all guests, including those with blank names. Without
            // an order type, the service type falls back to the lower-cased DeliveryByCourier
            // name.
            var resultOrder = new KitchenOrder
            {
                SourceKitchenOrder = kitchenOrder,
                Id = kitchenOrder.Id,
                Number = order.Number,
                Items = CreateKitchenOrderItems(order.Items,
                    _restaurantCache.Currency,
                    order,
                    kitchenOrder,
                    screen,
                    packedStatusOnCookingEnabled),
                TableNumber = order.Tables?.FirstOrDefault()?.Number.ToString(),
                ClientName = order.Guests?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Name))?.Name,
                ClientsCount = order.Guests?.Count ?? 0,
                OrderServiceType = order.OrderType?.OrderServiceType.ToString().ToLower() ?? OrderServiceTypes.DeliveryByCourier.ToString().ToLower(),
                ExternalNumber = order.ExternalNumber,
                Waiter = order.Waiter?.Name,
                OrderTypeName = order.OrderType?.Name,
                OrderTypeId = order.OrderType?.Id.ToString(),
                TabName = order.TabName,
                OrderComment = order.Comment,
                OriginName = order.OriginName,
                IsReadOnly = false,
                SortOrderOpenTime = order.OpenTime,
                SortIsTopCookingPriority = order.IsTopCookingPriority,
                SortCookingPriority = order.CookingPriority
            };

            // The order-level fields are set after the initializer because the status is folded
            // from the Items built just above. KitchenStatusName must come after KitchenStatus
            // because it is derived from it.
            resultOrder.KitchenStatus = CalculateOrderKitchenStatus(order, resultOrder);
            resultOrder.KitchenStatusName = GetKitchenStatusDisplayName(resultOrder.KitchenStatus);
            // Decided from the current order and the previous model together; without a cached
            // model, only the current deletion methods count.
            resultOrder.WithWriteOff = CalculateOrderWithWriteOff(order, cachedOrder);
            // IsPaid stays null when the payment policy throws, so consumers can tell "unknown"
            // apart from "not paid".
            resultOrder.IsPaid = CalculateIsPaid(order);

            // For delivery orders, the guest-derived client name is replaced only by a non-blank
            // delivery client name, and a planned delivery time is added.
            if (order is IDeliveryOrder deliveryOrder)
            {
                if (!string.IsNullOrWhiteSpace(deliveryOrder.ClientName))
                {
                    resultOrder.ClientName = deliveryOrder.ClientName;
                }

                var expectedDeliverTime = deliveryOrder.ExpectedDeliverTime;
                // A blank expected delivery time becomes null instead of being shown as the
                // minimum date.
                resultOrder.PlannedDeliveryTime = expectedDeliverTime == default(DateTime) ||
                                                  expectedDeliverTime == DateTime.MinValue
                    ? (DateTime?)null
                    : expectedDeliverTime;
            }

            return resultOrder;
        }

        /// <summary>
        /// Определяет, является ли заказ полностью списанным (Deleted со всем)
        /// на основе текущего состояния и кэша предыдущего состояния.
        ///
        /// Логика: если заказ только что стал Deleted и все свойчества удаленных
        /// позиций — списанные (WriteoffType), то WithWriteOff=true.
        /// Если до этого все позиции уже были удалены по отдельности, то
        /// новое Deleted от backend не считается списанием.
        /// Если кэша нет — фоллбэк: используем оригинальный признак.
        /// </summary>
        private bool CalculateOrderWithWriteOff(IOrder order, KitchenOrder cachedOrder)
        {
            // Only a deleted order can be written off as a whole. Any other status gives false,
            // whatever its items' deletion flags say.
            if (order.Status != OrderStatus.Deleted)
                return false;

            var deletedItems = order.Items
                .Where(i => i.Deleted)
                .ToList();

            // A deleted order with no item flagged as deleted is not treated as written off.
            if (!deletedItems.Any())
                return false;

            // With a previous model, only the items that became deleted since that model decide
            // the result.
            if (cachedOrder?.Items != null)
            {
                // Both build paths fill ItemGuid with the order item's id as a string, which is
                // why it can be compared with i.Id.ToString() below. Cached rows without a guid
                // are dropped from the set.
                var previouslyDeletedItemGuids = new HashSet<string>(
                    cachedOrder.Items
                        .Where(i => i.Deleted)
                        .Select(i => i.ItemGuid)
                        .Where(g => g != null));

                // Example: the cache has items A and B deleted, and the order now has A, B and C
                // deleted. Only C is newly deleted, so C's deletion method alone decides the flag.
                var newlyDeletedItems = deletedItems
                    .Where(i => !previouslyDeletedItemGuids.Contains(i.Id.ToString()))
                    .ToList();

                if (newlyDeletedItems.Any())
                {
                    // A WriteoffType of 0, or a missing deletion method or removal type, counts as
                    // no write-off. A single such newly deleted item makes the whole result false.
                    var allNewlyDeletedAreWriteOff = newlyDeletedItems.All(
                        i => (i.DeletionMethod?.RemovalType?.WriteoffType ?? 0) != 0);

                    PluginContext.Log.Info(
                        $"[WithWriteOff] Order #{order.Number}: status=Deleted, " +
                        $"totalDeleted={deletedItems.Count}, previouslyDeleted={previouslyDeletedItemGuids.Count}, " +
                        $"newlyDeleted={newlyDeletedItems.Count}, withWriteOff={allNewlyDeletedAreWriteOff}");

                    return allNewlyDeletedAreWriteOff;
                }

                // Every deleted item was already deleted before this build, so the previous
                // build's order-level result is kept.
                var previousWithWriteOff = cachedOrder.WithWriteOff == true;
                PluginContext.Log.Info(
                    $"[WithWriteOff] Order #{order.Number}: status=Deleted, " +
                    $"all {deletedItems.Count} items were previously deleted, withWriteOff={previousWithWriteOff}");
                return previousWithWriteOff;
            }

            // Without a cache, every deleted item must carry a non-zero WriteoffType. For example,
            // three deleted items where one is a plain removal give false.
            var allHaveWriteOff = deletedItems.All(
                i => (i.DeletionMethod?.RemovalType?.WriteoffType ?? 0) != 0);

            PluginContext.Log.Info(
                $"[WithWriteOff] Order #{order.Number}: status=Deleted, no cache, " +
                $"deletedItems={deletedItems.Count}, withWriteOff={allHaveWriteOff} (fallback)");

            return allHaveWriteOff;
        }

        /// <summary>
        /// Returns one of three values: null for a missing order or when BumpPaymentPolicy throws,
        /// otherwise whatever the policy reports. The exception message is logged as a warning and
        /// is not rethrown.
        /// </summary>
        private static bool? CalculateIsPaid(IOrder order)
        {
            if (order == null)
            {
                return null;
            }

            try
            {
                return BumpPaymentPolicy.GetPaymentStatus(order);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"[IsPaid] Failed to calculate for order #{order.Number}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds the model from the kitchen order alone. Guest, client, comment and payment data
        /// are not available, so ClientName, OrderComment and IsPaid are null, ClientsCount is 0
        /// and WithWriteOff is false.
        /// </summary>
        private KitchenOrder CreateKitchenOrderFromRemote(IKitchenOrder kitchenOrder, KdsScreenDto screen, bool packedStatusOnCookingEnabled)
        {
            if (kitchenOrder == null)
                return null;

            // The sort open time is the earliest item print time, because no order open time
            // exists on this path. Table and waiter come from the kitchen order itself.
            var resultOrder = new KitchenOrder
            {
                SourceKitchenOrder = kitchenOrder,
                Id = kitchenOrder.Id,
                Number = kitchenOrder.Number,
                Items = CreateKitchenOrderItemsFromRemote(kitchenOrder, screen, packedStatusOnCookingEnabled),
                TableNumber = kitchenOrder.Table?.Number.ToString(),
                Waiter = kitchenOrder.Waiter?.Name,
                OrderServiceType = kitchenOrder.OrderType?.OrderServiceType.ToString().ToLower()
                                   ?? OrderServiceTypes.DeliveryByCourier.ToString().ToLower(),
                ExternalNumber = kitchenOrder.ExternalNumber,
                OrderTypeName = kitchenOrder.OrderType?.Name,
                OrderTypeId = kitchenOrder.OrderType?.Id.ToString(),
                TabName = kitchenOrder.TabName,
                OriginName = kitchenOrder.OriginName,
                IsReadOnly = false,
                ClientName = null,
                ClientsCount = 0,
                OrderComment = null,
                SortOrderOpenTime = GetKitchenOrderOpenTime(kitchenOrder),
                SortIsTopCookingPriority = kitchenOrder.IsTopCookingPriority,
                SortCookingPriority = kitchenOrder.CookingPriority
            };

            // Uses the item-only status fold, since there is no base order whose Deleted status
            // could force Cancelled.
            resultOrder.KitchenStatus = CalculateOrderKitchenStatusFromItems(resultOrder);
            resultOrder.KitchenStatusName = GetKitchenStatusDisplayName(resultOrder.KitchenStatus);
            resultOrder.WithWriteOff = false;
            resultOrder.IsPaid = null;

            return resultOrder;
        }

        /// <summary>
        /// Walks the kitchen items in their given order. Product and compound items become rows
        /// with their modifiers; any other item kind is skipped. sortOrderRank counts only product
        /// and compound items: 0, 1, 2 and so on.
        /// </summary>
        private KitchenOrderItem[] CreateKitchenOrderItemsFromRemote(IKitchenOrder kitchenOrder, KdsScreenDto screen, bool packedStatusOnCookingEnabled)
        {
            if (kitchenOrder?.Items == null)
                return Array.Empty<KitchenOrderItem>();

            var items = new List<KitchenOrderItem>();
            var sortOrderRank = 0;

            foreach (var cookingItem in kitchenOrder.Items)
            {
                if (cookingItem is IKitchenOrderProductItem productItem)
                {
                    var item = CreateProductKitchenOrderItemFromRemote(productItem, screen, packedStatusOnCookingEnabled, sortOrderRank++);
                    if (item == null)
                        continue;

                    var modifiers = CreateModifierKitchenOrderItemsFromRemote(
                        productItem.Modifiers,
                        productItem.ZeroAmountModifiersData,
                        productItem.Amount,
                        productItem.Kitchen?.Id,
                        screen,
                        packedStatusOnCookingEnabled);
                    // A row counts as separate when any of its modifiers is separate. The check
                    // must come after AddRange so that it sees the modifiers.
                    item.Modifiers.AddRange(modifiers);
                    item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                    items.Add(item);
                }
                else if (cookingItem is IKitchenOrderCompoundItem compoundItem)
                {
                    var item = CreateCompoundKitchenOrderItemFromRemote(compoundItem, screen, packedStatusOnCookingEnabled, sortOrderRank++);
                    if (item == null)
                        continue;

                    // Compound modifiers are merged in the order common, primary, secondary, and a
                    // missing list contributes nothing. The zero-amount data below is merged in
                    // the same order.
                    var commonModifiers = new List<IKitchenOrderModifierItem>(
                        (compoundItem.CommonModifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>())
                            .Concat(compoundItem.PrimaryComponent?.Modifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>())
                            .Concat(compoundItem.SecondaryComponent?.Modifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>()));

                    var zeroAmount = new List<IKitchenOrderZeroAmountModifierData>(
                        (compoundItem.ZeroAmountCommonModifiersData ?? Enumerable.Empty<IKitchenOrderZeroAmountModifierData>())
                            .Concat(compoundItem.PrimaryComponent?.ZeroAmountModifiersData ?? Enumerable.Empty<IKitchenOrderZeroAmountModifierData>())
                            .Concat(compoundItem.SecondaryComponent?.ZeroAmountModifiersData ?? Enumerable.Empty<IKitchenOrderZeroAmountModifierData>()));

                    // Modifier amounts are scaled against the primary component's amount. When
                    // there is no primary component this is 0, which leaves every modifier amount
                    // unscaled because only parents above 1 divide.
                    var modifiers = CreateModifierKitchenOrderItemsFromRemote(
                        commonModifiers,
                        zeroAmount,
                        compoundItem.PrimaryComponent?.Amount ?? 0,
                        compoundItem.Kitchen?.Id,
                        screen,
                        packedStatusOnCookingEnabled);
                    item.Modifiers.AddRange(modifiers);
                    item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                    items.Add(item);
                }
            }

            // Compound and product rows stay interleaved in kitchen order, unlike the local build,
            // which groups them by guest and kind.
            return items.ToArray();
        }

        /// <summary>
        /// Prefers the product's kitchen name over its plain name, and the same for the size. With
        /// no product name at all, the key becomes "Unknown". The key is also the row name and
        /// appears in the course warning.
        /// </summary>
        private KitchenOrderItem CreateProductKitchenOrderItemFromRemote(IKitchenOrderProductItem productItem, KdsScreenDto screen, bool packedStatusOnCookingEnabled, int sortOrderRank)
        {
            if (productItem == null)
                return null;

            var productName = string.IsNullOrWhiteSpace(productItem.Product?.KitchenName)
                ? productItem.Product?.Name
                : productItem.Product?.KitchenName;
            var sizeName = string.IsNullOrWhiteSpace(productItem.Size?.KitchenName)
                ? productItem.Size?.Name
                : productItem.Size?.KitchenName;

            var productKey = (productName?.Trim()) ?? "Unknown";
            var kitchenStatus = CalculateKitchenItemStatusFromRemote(productItem, packedStatusOnCookingEnabled);

            // The item guid is the base order item id, the same value the local build stores. The
            // amount string is null for a negative amount, and a comment is shown only when it is
            // present and not marked deleted.
            var item = new KitchenOrderItem(
                productItem.Id,
                productKey,
                kitchenStatus,
                productItem.BaseOrderItemId.ToString(),
                FormatItemAmount(productItem.Amount),
                sizeName,
                false)
            {
                SourceCookingItem = productItem,
                KitchenName = productItem.Kitchen?.Name,
                KitchenId = productItem.Kitchen?.Id,
                CookingPlaceColor = _cookingPlaceColorProvider.GetColor(productItem.Kitchen, GetRoleDisplaySettings(screen)?.ShowCookingPlaceColor == true),
                Comment = productItem.Comment?.Deleted == false ? productItem.Comment.Comment : null,
                Deleted = productItem.Deleted,
                WithWriteOff = false,
                ServeTime = productItem.ServeTime,
                CookingTime = productItem.CookingTime,
                EstimatedCookingBeginTime = productItem.EstimatedCookingBeginTime,
                ProcessingCompleteTime = productItem.ProcessingCompleteTime,
                PrintTime = NormalizeTime(productItem.PrintTime),
                Processing1BeginTime = NormalizeTime(productItem.Processing1BeginTime),
                Processing2BeginTime = NormalizeTime(productItem.Processing2BeginTime),
                Processing3BeginTime = NormalizeTime(productItem.Processing3BeginTime),
                Processing4BeginTime = NormalizeTime(productItem.Processing4BeginTime),
                CookingStatus = productItem.ProcessingStatus.MapToWebKitchenStatus(
                                    productItem.EstimatedCookingBeginTime.HasValue),
                IsCookingStarted = productItem.IsCookingStarted,
                Course = MapCourse(productItem.Course, productKey),
                SortOrderRank = sortOrderRank,
                SortFastCode = productItem.Product?.FastCode
            };

            // Predicates are applied last because they read the Deleted flag set in the
            // initializer, and that flag overrides read-only.
            ApplyScreenPredicatesToItem(item, productItem, screen, packedStatusOnCookingEnabled);
            return item;
        }

        /// <summary>
        /// Mirrors the product version, but the name, fast code and amount come from the primary
        /// component and its product. A compound item without a primary component gets the name
        /// "Unknown", no fast code and an amount formatted from 0.
        /// </summary>
        private KitchenOrderItem CreateCompoundKitchenOrderItemFromRemote(IKitchenOrderCompoundItem compoundItem, KdsScreenDto screen, bool packedStatusOnCookingEnabled, int sortOrderRank)
        {
            if (compoundItem == null)
                return null;

            var productName = string.IsNullOrWhiteSpace(compoundItem.PrimaryComponent?.Product?.KitchenName)
                ? compoundItem.PrimaryComponent?.Product?.Name
                : compoundItem.PrimaryComponent?.Product?.KitchenName;
            var sizeName = string.IsNullOrWhiteSpace(compoundItem.Size?.KitchenName)
                ? compoundItem.Size?.Name
                : compoundItem.Size?.KitchenName;

            var productKey = (productName?.Trim()) ?? "Unknown";
            var kitchenStatus = CalculateKitchenItemStatusFromRemote(compoundItem, packedStatusOnCookingEnabled);

            var item = new KitchenOrderItem(
                compoundItem.Id,
                productKey,
                kitchenStatus,
                compoundItem.BaseOrderItemId.ToString(),
                FormatItemAmount(compoundItem.PrimaryComponent?.Amount ?? 0),
                sizeName,
                false)
            {
                SourceCookingItem = compoundItem,
                KitchenName = compoundItem.Kitchen?.Name,
                KitchenId = compoundItem.Kitchen?.Id,
                CookingPlaceColor = _cookingPlaceColorProvider.GetColor(compoundItem.Kitchen, GetRoleDisplaySettings(screen)?.ShowCookingPlaceColor == true),
                Comment = compoundItem.Comment?.Deleted == false ? compoundItem.Comment.Comment : null,
                Deleted = compoundItem.Deleted,
                WithWriteOff = false,
                ServeTime = compoundItem.ServeTime,
                CookingTime = compoundItem.CookingTime,
                EstimatedCookingBeginTime = compoundItem.EstimatedCookingBeginTime,
                ProcessingCompleteTime = compoundItem.ProcessingCompleteTime,
                PrintTime = NormalizeTime(compoundItem.PrintTime),
                Processing1BeginTime = NormalizeTime(compoundItem.Processing1BeginTime),
                Processing2BeginTime = NormalizeTime(compoundItem.Processing2BeginTime),
                Processing3BeginTime = NormalizeTime(compoundItem.Processing3BeginTime),
                Processing4BeginTime = NormalizeTime(compoundItem.Processing4BeginTime),
                CookingStatus = compoundItem.ProcessingStatus.MapToWebKitchenStatus(
                                    compoundItem.EstimatedCookingBeginTime.HasValue),
                IsCookingStarted = compoundItem.IsCookingStarted,
                Course = MapCourse(compoundItem.Course, productKey),
                SortOrderRank = sortOrderRank,
                SortFastCode = compoundItem.PrimaryComponent?.Product?.FastCode
            };

            ApplyScreenPredicatesToItem(item, compoundItem, screen, packedStatusOnCookingEnabled);
            return item;
        }

        /// <summary>
        /// Sets the bump target, read-only and final-state flags from the screen's item predicates
        /// for the row's production place. With no predicates for that place, the flags stay as
        /// constructed. With predicates but none showing the current status, the row becomes
        /// read-only.
        /// </summary>
        private void ApplyScreenPredicatesToItem(KitchenOrderItem orderItem, IKitchenOrderCookingItem kitchenItem, KdsScreenDto screen, bool packedStatusOnCookingEnabled)
        {
            if (kitchenItem == null || screen?.MainItemPredicates == null)
                return;

            var placePredicates = screen.MainItemPredicates
                .Where(x => x.ProductionPlace == kitchenItem.Kitchen?.Id)
                .ToList();

            if (!placePredicates.Any())
                return;

            // Matching compares the integer web status, which also depends on whether an estimated
            // cooking begin time exists, with each predicate's ShowStatus cast to int. The first
            // match wins.
            var kitchenStatus = kitchenItem.ProcessingStatus;
            var webStatus = kitchenStatus.MapToWebKitchenStatusInt(kitchenItem.EstimatedCookingBeginTime.HasValue);
            var predicate = placePredicates.FirstOrDefault(x => (int)x.ShowStatus == webStatus);

            if (predicate != null)
            {
                // A predicate without a bump target leaves both bump statuses null and makes the
                // row read-only.
                var bumpProcessingStatus = predicate.BumpToStatus?.MapToProcessingStatus();
                orderItem.BumpToProcessingStatus = bumpProcessingStatus;
                orderItem.BumpToKdsStatus = bumpProcessingStatus.HasValue
                    ? MapBumpTargetKdsStatus(bumpProcessingStatus.Value, packedStatusOnCookingEnabled)
                    : (KDSItemKitchenStatus?)null;
                orderItem.IsReadOnly = !predicate.BumpToStatus.HasValue;
                // The row is final when no predicate of the same place shows the status the bump
                // leads to, meaning that after a bump it would match no predicate of this place on
                // this screen.
                orderItem.IsFinalState = !placePredicates.Any(x =>
                    x.ProductionPlace == kitchenItem.Kitchen?.Id &&
                    x.ShowStatus == predicate.BumpToStatus);
            }
            else
            {
                orderItem.IsReadOnly = true;
            }

            // Once predicates apply, a deleted row ends up editable, overriding both branches
            // above.
            if (orderItem.Deleted)
            {
                orderItem.IsReadOnly = false;
            }
        }

        /// <summary>
        /// Builds remote modifier rows: zero-amount defaults first, then the assigned modifiers.
        /// Entries without a product are skipped in both lists.
        /// </summary>
        private KitchenOrderModifier[] CreateModifierKitchenOrderItemsFromRemote(
            IReadOnlyList<IKitchenOrderModifierItem> modifiers,
            IReadOnlyList<IKitchenOrderZeroAmountModifierData> zeroAmountData,
            decimal parentAmount,
            Guid? parentKitchenId,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            var items = new List<KitchenOrderModifier>();

            if (zeroAmountData != null)
            {
                foreach (var zeroAmount in zeroAmountData)
                {
                    if (zeroAmount?.Product == null)
                        continue;
                    
                    var modifierKey = string.IsNullOrWhiteSpace(zeroAmount.Product.KitchenName)
                        ? zeroAmount.Product.Name?.Trim()
                        : zeroAmount.Product.KitchenName.Trim();

                    // Zero-amount entries get an empty id and guid, Unknown status and the fixed
                    // "0×" amount. They pass true as the last constructor argument, the position
                    // CreateDeletedModifierKitchenOrderItem uses for its deleted flag.
                    items.Add(new KitchenOrderModifier(
                        Guid.Empty,
                        modifierKey ?? "Unknown",
                        KDSItemKitchenStatus.Unknown,
                        string.Empty,
                        "0×",
                        null,
                        true));
                }
            }

            if (modifiers != null)
            {
                // Sort ranks count only assigned modifiers that have a product, starting at 0.
                // Zero-amount entries keep whatever rank the constructor gives them.
                var sortRank = 0;
                foreach (var mod in modifiers)
                {
                    if (mod?.Product == null)
                        continue;

                    var modifierKey = string.IsNullOrWhiteSpace(mod.Product.KitchenName)
                        ? mod.Product.Name?.Trim()
                        : mod.Product.KitchenName.Trim();

                    // Remote amounts are always formatted as absolute numbers. Unlike the local
                    // build, there is no comparison with a default amount and no hiding.
                    var amountDisplayString = GetRemoteModifierAmountDisplayString(
                        mod.Amount,
                        parentAmount,
                        mod.AmountIndependentOfParentAmount,
                        screen);

                    var modStatus = CalculateKitchenModifierStatusFromRemote(mod, packedStatusOnCookingEnabled);

                    var orderItem = new KitchenOrderModifier(
                        mod.Id,
                        modifierKey ?? "Unknown",
                        modStatus,
                        mod.Id.ToString(),
                        amountDisplayString,
                        null,
                        false)
                    {
                        Deleted = mod.Deleted,
                        WithWriteOff = false,
                        KitchenName = mod.Kitchen?.Name,
                        KitchenId = mod.Kitchen?.Id,
                        CookingPlaceColor = _cookingPlaceColorProvider.GetColor(mod.Kitchen, GetRoleDisplaySettings(screen)?.ShowCookingPlaceColor == true),
                        SourceModifierItem = mod,
                        ServeTime = mod.ServeTime,
                        CookingTime = mod.CookingTime,
                        EstimatedCookingBeginTime = mod.EstimatedCookingBeginTime,
                        ProcessingCompleteTime = mod.ProcessingCompleteTime,
                        Processing1BeginTime = NormalizeTime(mod.Processing1BeginTime),
                        Processing2BeginTime = NormalizeTime(mod.Processing2BeginTime),
                        Processing3BeginTime = NormalizeTime(mod.Processing3BeginTime),
                        Processing4BeginTime = NormalizeTime(mod.Processing4BeginTime),
                        CookingStatus = mod.ProcessingStatus.MapToWebKitchenStatus(
                                            mod.EstimatedCookingBeginTime.HasValue),
                        SortOrderRank = sortRank++,
                        SortFastCode = mod.Product.FastCode
                    };

                    // A remote modifier is separate when it is flagged so, or when it is cooked at
                    // a kitchen other than the parent's and both kitchen ids are known. Unlike
                    // CreateAssignedModifierKitchenOrderItem, there is no check that the kitchen
                    // has its own screen.
                    var modStationId = mod.Kitchen?.Id;
                    var isSeparate = mod.IsSeparate ||
                                     (parentKitchenId.HasValue && modStationId.HasValue && parentKitchenId.Value != modStationId.Value);
                    orderItem.IsSeparate = isSeparate;

                    // Only separate modifiers get their own read-only and final-state flags, taken
                    // from their own kitchen's predicates; others keep the constructor defaults.
                    // No bump target is stored for modifiers.
                    if (isSeparate && screen != null && mod.Kitchen != null)
                    {
                        var placePredicates = screen.MainItemPredicates
                            ?.Where(x => x.ProductionPlace == mod.Kitchen.Id)
                            .ToList();

                        if (placePredicates != null && placePredicates.Any())
                        {
                            var kitchenStatus = mod.ProcessingStatus;
                            var kdsStatus = kitchenStatus.MapToWebKitchenStatusInt(mod.EstimatedCookingBeginTime.HasValue);
                            var predicate = placePredicates.FirstOrDefault(x => (int)x.ShowStatus == kdsStatus);

                            if (predicate != null)
                            {
                                orderItem.IsReadOnly = !predicate.BumpToStatus.HasValue;
                                orderItem.IsFinalState = !placePredicates.Any(x =>
                                    x.ProductionPlace == mod.Kitchen.Id &&
                                    x.ShowStatus == predicate.BumpToStatus);
                            }
                            else
                            {
                                orderItem.IsReadOnly = true;
                            }

                            if (mod.Deleted)
                            {
                                orderItem.IsReadOnly = false;
                            }
                        }
                    }

                    items.Add(orderItem);
                }

            }

            return items.ToArray();
        }

        /// <summary>
        /// Null gives Unknown. Otherwise the processing status, whether an estimated begin time
        /// exists, and the deleted flag are handed to KitchenItemStatusMapper.
        /// </summary>
        private static KDSItemKitchenStatus CalculateKitchenItemStatusFromRemote(IKitchenOrderCookingItem kitchenItem, bool packedStatusOnCookingEnabled)
        {
            if (kitchenItem == null)
                return KDSItemKitchenStatus.Unknown;

            var estimated = kitchenItem.EstimatedCookingBeginTime.HasValue;
            return KitchenItemStatusMapper.MapRowStatus(kitchenItem.ProcessingStatus, packedStatusOnCookingEnabled, estimated, kitchenItem.Deleted);
        }

        /// <summary>
        /// The same mapping as for items, applied to a modifier's own processing data.
        /// </summary>
        private static KDSItemKitchenStatus CalculateKitchenModifierStatusFromRemote(IKitchenOrderModifierItem modifierItem, bool packedStatusOnCookingEnabled)
        {
            if (modifierItem == null)
                return KDSItemKitchenStatus.Unknown;

            var estimated = modifierItem.EstimatedCookingBeginTime.HasValue;
            return KitchenItemStatusMapper.MapRowStatus(modifierItem.ProcessingStatus, packedStatusOnCookingEnabled, estimated, modifierItem.Deleted);
        }

        /// <summary>
        /// Folds row statuses into an order status. Deleted rows are ignored; if every row is
        /// deleted the order is Cancelled, and with no rows at all it is New. The checks below run
        /// from the most advanced status to the least, so their order matters.
        /// </summary>
        private static KDSOrderKitchenStatus CalculateOrderKitchenStatusFromItems(KitchenOrder resultOrder)
        {
            if (resultOrder?.Items == null)
                return KDSOrderKitchenStatus.New;

            var activeItems = resultOrder.Items
                .Where(item => item != null && !item.Deleted)
                .ToList();

            if (!activeItems.Any())
            {
                if (resultOrder.Items.Any(item => item != null && item.Deleted))
                    return KDSOrderKitchenStatus.Cancelled;
                return KDSOrderKitchenStatus.New;
            }
            
            // A separate row that has an unfiltered separate-modifier list contributes only
            // through its modifiers. Every other active row adds its own status.
            var itemStatuses = activeItems
                .Where(item => !(item.IsSeparate && item.UnfilteredSeparateModifiers != null))
                .Select(item => item.KitchenStatus)
                .ToList();

            // Each active row's Modifiers list is read directly, so it must be non-null. Its
            // non-deleted modifiers add their statuses as well.
            var modifierStatuses = activeItems
                .SelectMany(item => item.Modifiers.Where(m => m != null && !m.Deleted))
                .Select(m => m.KitchenStatus)
                .ToList();

            var statuses = itemStatuses.Concat(modifierStatuses).ToList();

            // Unknown statuses are dropped here, so they never block the Served, Packed or
            // Processed checks.
            statuses = statuses.Where(s => s != KDSItemKitchenStatus.Unknown).ToList();

            // Example: the statuses {Unknown, Unknown} become an empty list and give New.
            if (statuses.Count == 0)
                return KDSOrderKitchenStatus.New;

            if (statuses.All(status => status == KDSItemKitchenStatus.Served))
                return KDSOrderKitchenStatus.Served;

            // Example: {Packed, Served} gives Packed. {Processed, Packed} skips this branch and
            // gives Processed below. {Processed, Waiting} fails both and ends at New through the
            // Waiting check.
            if (statuses.Any(status => status == KDSItemKitchenStatus.Packed))
            {
                if (statuses.All(status => status == KDSItemKitchenStatus.Packed || status == KDSItemKitchenStatus.Served))
                    return KDSOrderKitchenStatus.Packed;
            }

            if (statuses.Any(status => status == KDSItemKitchenStatus.Processed))
            {
                if (statuses.All(status => status == KDSItemKitchenStatus.Processed || status == KDSItemKitchenStatus.Packed || status == KDSItemKitchenStatus.Served))
                    return KDSOrderKitchenStatus.Processed;
            }

            // A row in any of the four processing stages makes the whole order Processing, even
            // when other rows are already Processed or still Waiting.
            if (statuses.Any(status => status == KDSItemKitchenStatus.Processing1 || status == KDSItemKitchenStatus.Processing2 ||
                                       status == KDSItemKitchenStatus.Processing3 || status == KDSItemKitchenStatus.Processing4))
            {
                return KDSOrderKitchenStatus.Processing;
            }

            if (statuses.Any(status => status == KDSItemKitchenStatus.ReadyToCook))
                return KDSOrderKitchenStatus.ReadyToCook;

            if (statuses.Any(status => status == KDSItemKitchenStatus.Waiting))
                return KDSOrderKitchenStatus.New;

            if (statuses.All(status => status == KDSItemKitchenStatus.Cancelled))
                return KDSOrderKitchenStatus.Cancelled;

            var nonCancelledStatuses = statuses.Where(s => s != KDSItemKitchenStatus.Cancelled).ToList();
            if (!nonCancelledStatuses.Any())
                return KDSOrderKitchenStatus.Cancelled;

            // Reached by combinations the rules above leave open, such as {Served, Cancelled}: not
            // all served, nothing packed, processed, processing, ready or waiting, and not all
            // cancelled. The order is then Unknown and the status counts are logged.
            var formattedStatuses = string.Join(", ", statuses.GroupBy(s => s).Select(g => $"{g.Key}={g.Count()}"));
            PluginContext.Log.Error($"Unable to determine kitchen order status. Order ID: {resultOrder?.Id}, Items count: {activeItems.Count}, Statuses: [{formattedStatuses}]");
            return KDSOrderKitchenStatus.Unknown;
        }

        /// <summary>
        /// Recomputes the order-level status and read-only state on an already built model, without
        /// rebuilding rows. A model without a SourceKitchenOrder is left untouched. Screen
        /// order-status predicates take priority. Otherwise a base order, when given, lets a
        /// deleted order become Cancelled.
        /// </summary>
        public void RecalculateOrderStatus(KitchenOrder order, KdsScreenDto screen = null, IOrder baseOrder = null)
        {
            if (order?.SourceKitchenOrder == null)
                return;

            if (screen?.HasOrderStatusPredicates == true)
            {
                RecalculateOrderStatusIndependent(order, screen);
                return;
            }

            order.KitchenStatus = baseOrder == null
                ? CalculateOrderKitchenStatusFromItems(order)
                : CalculateOrderKitchenStatus(baseOrder, order);

            order.KitchenStatusName = GetKitchenStatusDisplayName(order.KitchenStatus);
            // IsFinalState is set only in the independent mode, so it is cleared here.
            order.IsFinalState = null;

            // Cancelled orders are made editable whatever their rows say.
            if (order.KitchenStatus == KDSOrderKitchenStatus.Cancelled)
            {
                order.IsReadOnly = false;
            }
            else
            {
                // The production places covered by this screen's item predicates, or null without
                // a screen or predicates.
                var screenCookingPlaces = screen?.MainItemPredicates
                    ?.Select(p => p.ProductionPlace)
                    .Distinct()
                    .ToList();

                // Must run before the aggregation below, because it rewrites IsReadOnly on dish
                // rows.
                UpdateDishReadOnlyForSeparateModifiers(order, screenCookingPlaces);

                // The order is read-only when any non-separate row is read-only or any separate
                // modifier is. Separate rows themselves count only through their modifiers.
                order.IsReadOnly =
                    order.Items?.Any(item =>
                        item != null &&
                        ((!item.IsSeparate && item.IsReadOnly) ||
                         item.Modifiers?.Any(m => m != null && m.IsSeparate && m.IsReadOnly) == true)) ?? false;
            }
        }

        /// <summary>
        /// Order-level mode: the kitchen order's own processing status, or a virtual status set on
        /// the model, drives status, read-only and final state. Every non-deleted row and modifier
        /// is locked, so bumps act on the whole order.
        /// </summary>
        private void RecalculateOrderStatusIndependent(KitchenOrder order, KdsScreenDto screen)
        {
            var kitchenOrder = order.SourceKitchenOrder;

            // Cancellation is checked first and short-circuits, making the order editable and
            // final.
            if (IsOrderCancelled(kitchenOrder, order))
            {
                order.KitchenStatus = KDSOrderKitchenStatus.Cancelled;
                order.KitchenStatusName = GetKitchenStatusDisplayName(order.KitchenStatus);
                order.IsReadOnly = false;
                order.IsFinalState = true;
                return;
            }

            // VirtualOrderStatus takes precedence over the kitchen order's status when it is set.
            var currentStatus = order.VirtualOrderStatus ?? kitchenOrder.ProcessingStatus;
            order.KitchenStatus = _statusMapper.MapToKDSOrderKitchenStatus(currentStatus);
            order.KitchenStatusName = GetKitchenStatusDisplayName(order.KitchenStatus);

            // The first predicate whose ShowStatus matches the current status decides. No match,
            // or a match without a bump target, leaves the order read-only and final.
            var predicate = screen.OrderStatusPredicates
                ?.FirstOrDefault(p =>
                    _statusMapper.MatchesOrderProcessingStatus(p.ShowStatus, currentStatus));

            order.IsReadOnly = predicate == null || !predicate.BumpToStatus.HasValue;

            if (predicate != null && predicate.BumpToStatus.HasValue)
            {
                // Example: a predicate shows status X and bumps to Y. The order is final unless
                // some predicate of this screen shows Y, i.e. unless a bump keeps it on this
                // screen.
                var nextStatus = _statusMapper.MapToKitchenOrderProcessingStatus(predicate.BumpToStatus.Value);
                var nextMatches = screen.OrderStatusPredicates?.Any(p =>
                    _statusMapper.MatchesOrderProcessingStatus(p.ShowStatus, nextStatus)) == true;
                order.IsFinalState = !nextMatches;
            }
            else
            {
                order.IsFinalState = true;
            }

            foreach (var item in order.Items ?? Array.Empty<KitchenOrderItem>())
            {
                if (item == null)
                    continue;

                // Deleted rows stay editable; all others are locked in this mode.
                item.IsReadOnly = !item.Deleted;

                if (item.Modifiers != null)
                {
                    foreach (var modifier in item.Modifiers)
                    {
                        if (modifier == null)
                            continue;

                        modifier.IsReadOnly = !modifier.Deleted;
                    }
                }
            }
        }

        /// <summary>
        /// The order counts as cancelled when its base order is deleted, when every kitchen item is
        /// deleted, or when every model row is deleted. The base order is fetched through the
        /// plugin operations on each call.
        /// </summary>
        private static bool IsOrderCancelled(IKitchenOrder kitchenOrder, KitchenOrder order)
        {
            var baseOrder = kitchenOrder != null && kitchenOrder.BaseOrderId != Guid.Empty
                ? PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId)
                : null;

            if (baseOrder?.Status == OrderStatus.Deleted)
                return true;

            // Any() guards the All() checks because All is true for an empty sequence; an empty
            // list never counts as all deleted.
            if (kitchenOrder?.Items != null && kitchenOrder.Items.Any())
            {
                if (kitchenOrder.Items.All(item => item.Deleted))
                    return true;
            }

            if (order.Items != null && order.Items.Length > 0)
            {
                if (order.Items.All(item => item.Deleted))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// For each non-separate dish that has a bump target, locks the dish until its separate
        /// modifiers at stations with their own screens have caught up. A dish without a bump
        /// target, or without such modifiers, keeps its flag.
        /// </summary>
        private void UpdateDishReadOnlyForSeparateModifiers(KitchenOrder order, List<Guid> screenCookingPlaces)
        {
            if (order?.Items == null)
                return;

            foreach (var item in order.Items)
            {
                if (item == null || item.IsSeparate || !item.BumpToKdsStatus.HasValue)
                    continue;

                var effectiveStatus = item.BumpToKdsStatus.Value;

                // UnfilteredSeparateModifiers is read instead of Modifiers when it is set.
                // Modifiers without a kitchen counterpart, deleted ones, and those at kitchens
                // without their own screen are ignored.
                var sourceModifiers = item.UnfilteredSeparateModifiers ?? item.Modifiers;
                var activeStationSeparateModifiers = sourceModifiers
                    ?.Where(m => m?.IsSeparate == true && !m.Deleted &&
                                 m.SourceModifierItem != null &&
                                 HasKitchenScreen(m.KitchenId))
                    .ToList();

                if (activeStationSeparateModifiers == null || activeStationSeparateModifiers.Count == 0)
                    continue;

                // Without known screen places, every station modifier must have reached at least
                // the dish's bump target. The comparison uses the enums' integer values, so it
                // follows the declaration order of KDSItemKitchenStatus.
                if (screenCookingPlaces == null || !screenCookingPlaces.Any())
                {
                    var allComplete = activeStationSeparateModifiers
                        .All(m => (int)m.KitchenStatus >= (int)effectiveStatus);
                    item.IsReadOnly = !allComplete;
                    continue;
                }

                // With known places, modifiers cooked on this screen's places must have reached at
                // least the dish's current status. Modifiers from other places must have reached
                // at least the dish's bump target.
                var matchingModifiers = activeStationSeparateModifiers
                    .Where(m => m.KitchenId.HasValue && screenCookingPlaces.Contains(m.KitchenId.Value))
                    .ToList();

                var otherModifiers = activeStationSeparateModifiers
                    .Where(m => !m.KitchenId.HasValue || !screenCookingPlaces.Contains(m.KitchenId.Value))
                    .ToList();

                var matchingComplete = matchingModifiers
                    .All(m => (int)m.KitchenStatus >= (int)item.KitchenStatus);

                var otherComplete = otherModifiers
                    .All(m => (int)m.KitchenStatus >= (int)effectiveStatus);

                // Example: one matching modifier at the dish's status and one other modifier below
                // the bump target give otherComplete false, so the dish is read-only.
                item.IsReadOnly = !(otherComplete && matchingComplete);
            }
        }

        /// <summary>
        /// False for a null kitchen id; otherwise the restaurant cache answers.
        /// </summary>
        private bool HasKitchenScreen(Guid? kitchenId)
        {
            return kitchenId.HasValue && _restaurantCache.HasKitchenScreen(kitchenId.Value);
        }

        /// <summary>
        /// The values are lambdas, so each localized resource is read when a name is requested
        /// instead of once when the type is initialized.
        /// </summary>
        private static readonly IReadOnlyDictionary<KDSOrderKitchenStatus, Func<string>> KitchenStatusNames =
            new Dictionary<KDSOrderKitchenStatus, Func<string>>
            {
                { KDSOrderKitchenStatus.Unknown, () => PluginLocalResources.KitchenStatusUnknown },
                { KDSOrderKitchenStatus.Cancelled, () => PluginLocalResources.KitchenStatusCancelled },
                { KDSOrderKitchenStatus.New, () => PluginLocalResources.KitchenStatusNew },
                { KDSOrderKitchenStatus.ReadyToCook, () => PluginLocalResources.KitchenStatusReadyToCook },
                { KDSOrderKitchenStatus.Processing, () => PluginLocalResources.KitchenStatusProcessing },
                { KDSOrderKitchenStatus.Processed, () => PluginLocalResources.KitchenStatusProcessed },
                { KDSOrderKitchenStatus.Packed, () => PluginLocalResources.KitchenStatusPacked },
                { KDSOrderKitchenStatus.Served, () => PluginLocalResources.KitchenStatusServed },
            };

        /// <summary>
        /// A status missing from the table falls back to the Unknown name instead of throwing.
        /// </summary>
        private static string GetKitchenStatusDisplayName(KDSOrderKitchenStatus status)
        {
            return KitchenStatusNames.TryGetValue(status, out var locale)
                ? locale()
                : KitchenStatusNames[KDSOrderKitchenStatus.Unknown]();
        }

        /// <summary>
        /// Builds local rows grouped by guest, with product items first and then compound items
        /// within each guest. Order items without a kitchen counterpart, matched by
        /// BaseOrderItemId, produce no row. SortOrderRank keeps each item's position in the
        /// original collection, so later sorting can undo the grouping.
        /// </summary>
        private KitchenOrderItem[] CreateKitchenOrderItems(
            IReadOnlyCollection<IOrderRootItem> orderItems,
            ICurrencySettings currencySettings,
            IOrder order,
            IKitchenOrder kitchenOrder,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            if (orderItems == null)
                throw new ArgumentNullException(nameof(orderItems));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            var result = new List<KitchenOrderItem>();
            // Shared by all rows of this order, so templated modifier parameters are fetched once
            // per parent product.
            var templatedModifierParamsCache = new Dictionary<Guid, IReadOnlyList<ITemplatedModifierParams>>();
            // Ranks are taken before grouping so they reflect the order's own item sequence.
            var orderRanks = BuildOrderRanks(orderItems);

            foreach (var guestItem in orderItems.GroupBy(x => x.Guest))
            {
                var guest = guestItem.Key;
                // A blank guest name is stored as null.
                string guestName = string.IsNullOrWhiteSpace(guest?.Name) ? null : guest.Name;

                foreach (var productItem in guestItem.OfType<IOrderProductItem>())
                {
                    var kitchenItem = kitchenOrder?.Items
                        ?.FirstOrDefault(x => x.BaseOrderItemId == productItem.Id);
                    if (kitchenItem != null)
                    {
                        // Items missing from the rank map get int.MaxValue, which sorts them last.
                        var itemRank = orderRanks.TryGetValue(productItem.Id, out var r) ? r : int.MaxValue;
                        var item = CreateProductKitchenOrderItem(
                            order,
                            productItem,
                            currencySettings,
                            kitchenItem,
                            screen,
                            packedStatusOnCookingEnabled,
                            itemRank);
                        if (item == null)
                            continue;

                        item.GuestName = guestName;

                        var parentAmount = productItem.Amount;
                        // The kitchen item's kitchen is passed as the parent kitchen, and the
                        // row's status as the parent status, which modifiers without a kitchen
                        // counterpart inherit.
                        var modifierItems = CreateModifierKitchenOrderItems(
                            productItem.AssignedModifiers,
                            productItem.AvailableGroupModifiers,
                            productItem.AvailableSimpleModifiers,
                            productItem.Product,
                            templatedModifierParamsCache,
                            parentAmount,
                            false,
                            kitchenItem.Kitchen?.Id,
                            item.KitchenStatus,
                            kitchenOrder,
                            screen,
                            order,
                            packedStatusOnCookingEnabled);
                        item.Modifiers.AddRange(modifierItems);
                        // Set after the modifiers are added, so a dish with any separate modifier
                        // becomes a separate row.
                        item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                        result.Add(item);
                    }
                }

                foreach (var productItem in guestItem.OfType<IOrderCompoundItem>())
                {
                    var kitchenItem = kitchenOrder?.Items
                        ?.FirstOrDefault(x => x.BaseOrderItemId == productItem.Id);
                    if (kitchenItem != null)
                    {
                        var itemRank = orderRanks.TryGetValue(productItem.Id, out var r) ? r : int.MaxValue;
                        var item = CreateCompoundKitchenOrderItem(
                            order,
                            productItem,
                            currencySettings,
                            kitchenItem,
                            screen,
                            packedStatusOnCookingEnabled,
                            itemRank);
                        if (item == null)
                            continue;

                        item.GuestName = guestName;

                        var parentAmount = productItem.Amount;
                        // Compound assigned modifiers are merged common, primary, secondary, and
                        // the available group and simple lists common then component. The primary
                        // component's product is dereferenced directly. Unlike the remote build,
                        // the parent amount is the compound item's own Amount.
                        var modifierItems = CreateModifierKitchenOrderItems(
                            (productItem.CommonModifiers ?? Enumerable.Empty<IOrderModifierItem>())
                                .Concat(productItem.PrimaryComponent?.Modifiers ?? Enumerable.Empty<IOrderModifierItem>())
                                .Concat(productItem.SecondaryComponent?.Modifiers ?? Enumerable.Empty<IOrderModifierItem>()).ToList(),
                            (productItem.AvailableCommonGroupModifiers ?? Enumerable.Empty<IFixedGroupModifier>())
                                .Concat(productItem?.AvailableComponentGroupModifiers ?? Enumerable.Empty<IFixedGroupModifier>()).ToList(),
                            (productItem.AvailableCommonSimpleModifiers ?? Enumerable.Empty<IFixedSimpleModifier>())
                                .Concat(productItem?.AvailableComponentSimpleModifiers ?? Enumerable.Empty<IFixedSimpleModifier>()).ToList(),
                            productItem.PrimaryComponent.Product,
                            templatedModifierParamsCache,
                            parentAmount,
                            false,
                            kitchenItem.Kitchen?.Id,
                            item.KitchenStatus,
                            kitchenOrder,
                            screen,
                            order,
                            packedStatusOnCookingEnabled);
                        item.Modifiers.AddRange(modifierItems);
                        item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                        result.Add(item);
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Builds local modifier rows for one dish: first the hidden default group modifiers that
        /// were not assigned, then each assigned modifier with its amount string and kitchen data.
        /// assignedModifiers and availableGroupModifiers must be non-null; availableSimpleModifiers
        /// may be null.
        /// </summary>
        private KitchenOrderModifier[] CreateModifierKitchenOrderItems(
            IReadOnlyCollection<IOrderModifierItem> assignedModifiers,
            IReadOnlyCollection<IFixedGroupModifier> availableGroupModifiers,
            IReadOnlyList<IFixedSimpleModifier> availableSimpleModifiers,
            IProduct parentProduct,
            IDictionary<Guid, IReadOnlyList<ITemplatedModifierParams>> templatedModifierParamsCache,
            decimal compoundAmount = 0,
            bool isSplitted = false,
            Guid? parentKitchenId = null,
            KDSItemKitchenStatus parentKitchenStatus = KDSItemKitchenStatus.Unknown,
            IKitchenOrder kitchenOrder = null,
            KdsScreenDto screen = null,
            IOrder order = null,
            bool packedStatusOnCookingEnabled = false)
        {
            if (assignedModifiers == null) throw new ArgumentNullException(nameof(assignedModifiers));
            if (availableGroupModifiers == null) throw new ArgumentNullException(nameof(availableGroupModifiers));

            var result = new List<KitchenOrderModifier>();

            var parentCompoundTemplatedModifierParams = GetTemplatedModifierParams(parentProduct, templatedModifierParamsCache);

            var modifierKitchenMap = BuildModifierKitchenMap(kitchenOrder);

            // A group child with a positive default amount and HideIfDefaultAmount, with no
            // assigned modifier of the same product and group, becomes a deleted entry showing 0
            // against its default. Children that are separate or cooked elsewhere according to the
            // kitchen order are left out.
            foreach (var zeroAmountModifier in availableGroupModifiers
                .SelectMany(g => g.Items
                    .Where(i => i.DefaultAmount > 0 && i.HideIfDefaultAmount && !assignedModifiers.Any(p =>
                        IsMatchingGroupedModifier(p, g.ProductGroup, i.Product)))
                    .Where(i => !IsSeparateDeletedModifier(i, parentKitchenId, modifierKitchenMap)))
                .ToList())
            {
                result.Add(CreateDeletedModifierKitchenOrderItem(
                    zeroAmountModifier,
                    _restaurantCache.DisplayRelativeNumberOfModifiers,
                    deleted: true));
            }

            foreach (var mod in assignedModifiers)
            {
                // The rank is the number of rows added so far that have a kitchen counterpart;
                // hidden defaults never have one. Example: assigned M1 with a counterpart, M2
                // without one, then M3 get ranks 0, 1 and 1.
                var modsCount = result.Count(m => m.SourceModifierItem != null);
                var modifierKitchenItem = FindKitchenOrderModifier(kitchenOrder, mod.Id);

                // A grouped modifier missing from the available groups is only logged. Its
                // independence flag and default amount then come from the simple modifier or the
                // template.
                var groupedModifier = FindMatchingGroupedChildModifier(mod, availableGroupModifiers);
                if (groupedModifier == null && mod.ProductGroup != null)
                {
                    PluginContext.Log.Warn($"[ModifierAmount] Group modifier not found in AvailableGroupModifiers for '{mod.Product.Name}' " +
                        $"(productId={mod.Product.Id}, productGroupId={mod.ProductGroup.Id}). " +
                        $"Available groups: {availableGroupModifiers.Count}, " +
                        $"total children: {availableGroupModifiers.SelectMany(g => g.Items).Count()}");
                }

                var simpleModifier = availableSimpleModifiers?.FirstOrDefault(s =>
                    s.Product.Id == mod.Product.Id);

                // The amount is independent of the parent if the assigned modifier, its group
                // child or its simple modifier says so.
                var amountIndependentOfParentAmount = mod.AmountIndependentOfParentAmount ||
                                   groupedModifier?.AmountIndependentOfParentAmount == true ||
                                   simpleModifier?.AmountIndependentOfParentAmount == true;

                // Example: Amount 6 on a dish with amount 3 gives 2 per portion. An independent
                // modifier, or a parent amount of 1 or less, leaves 6.
                var conventionalModifierAmount = GetConventionalModifierAmount(
                    mod.Amount,
                    compoundAmount,
                    amountIndependentOfParentAmount);

                // The template preset is looked up by product and the same group, where two null
                // groups count as the same. Failing that, it is looked up by product alone.
                var presetDefaultAmount = parentCompoundTemplatedModifierParams?.FirstOrDefault(p =>
                    p.Product != null && p.Product.Id == mod.Product.Id &&
                    ((p.ProductGroup == null && mod.ProductGroup == null) ||
                     (p.ProductGroup != null && mod.ProductGroup != null && p.ProductGroup.Id == mod.ProductGroup.Id)))?.DefaultAmount
                    ?? parentCompoundTemplatedModifierParams?.FirstOrDefault(p =>
                        p.Product != null && p.Product.Id == mod.Product.Id)?.DefaultAmount;

                // Default amount precedence: the group child, then the simple modifier, then the
                // template preset, then 0.
                var effectiveDefaultAmount = groupedModifier?.DefaultAmount
                    ?? simpleModifier?.DefaultAmount
                    ?? presetDefaultAmount
                    ?? 0;

                // Display settings are taken from the screen's role; without a screen the
                // per-portion amount is shown.
                var displayTotalModifierAmount = ShouldDisplayTotalModifierAmount(screen, compoundAmount, amountIndependentOfParentAmount);

                // Example: Amount 4 on a dish with amount 2, dependent on the parent. With
                // auto-multiply on the row shows 4; with it off, 2.
                var displayModifierAmount = displayTotalModifierAmount
                    ? mod.Amount
                    : conventionalModifierAmount;

                // A modifier whose kitchen counterpart is hidden produces no row.
                if (modifierKitchenItem != null && modifierKitchenItem.IsHidden)
                    continue;

                // A negative amount is not turned into null here; it passes through unchanged.
                var displayModifierAmountNormalized = NormalizeAmount(displayModifierAmount) ?? displayModifierAmount;

                // Hiding at the default through the fallback helper applies only to simple
                // modifiers without a group child. It is judged on the per-portion amount, not on
                // the displayed one.
                bool shouldHideIfDefault = groupedModifier == null
                    && simpleModifier != null
                    && ModifierAmountFallbackHelper.ShouldHideSimpleModifierAmountAtDefault(
                        NormalizeAmount(conventionalModifierAmount) ?? conventionalModifierAmount,
                        effectiveDefaultAmount,
                        amountIndependentOfParentAmount,
                        _restaurantCache.DisplayRelativeNumberOfModifiers);

                // A group child's own HideIfDefaultAmount flag wins; otherwise the fallback result
                // is used.
                bool shouldHideIfDefaultAmount = groupedModifier != null
                    ? groupedModifier.HideIfDefaultAmount
                    : shouldHideIfDefault || (modifierKitchenItem != null && modifierKitchenItem.IsHidden);

                // The helper gets the display amount, the effective default, the hide flag, the
                // independence flag and the restaurant's relative-display flag.
                var displayModifierAmountString = ModifierAmountHelper.CalculateModifierAmountString(
                    displayModifierAmountNormalized,
                    effectiveDefaultAmount,
                    shouldHideIfDefaultAmount,
                    false,
                    amountIndependentOfParentAmount,
                    _restaurantCache.DisplayRelativeNumberOfModifiers);

                var modifierItem = CreateAssignedModifierKitchenOrderItem(
                    mod,
                    amountIndependentOfParentAmount,
                    compoundAmount,
                    isSplitted,
                    parentKitchenId,
                    parentKitchenStatus,
                    kitchenOrder,
                    packedStatusOnCookingEnabled,
                    screen,
                    order,
                    displayModifierAmountString,
                    modsCount);
                result.Add(modifierItem);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Prefers a child with the same product inside a group with the same product group.
        /// Otherwise it returns the first child with that product in any group, or null.
        /// </summary>
        private static IFixedChildModifier FindMatchingGroupedChildModifier(IOrderModifierItem modifier, IReadOnlyCollection<IFixedGroupModifier> availableGroupModifiers)
        {
            if (modifier == null)
                throw new ArgumentNullException(nameof(modifier));

            if (availableGroupModifiers == null)
                throw new ArgumentNullException(nameof(availableGroupModifiers));

            IFixedChildModifier productMatch = null;

            foreach (var group in availableGroupModifiers)
            {
                foreach (var child in group.Items)
                {
                    if (child.Product?.Id != modifier.Product?.Id)
                        continue;

                    if (productMatch == null)
                        productMatch = child;

                    if (IsSameProductGroup(group.ProductGroup, modifier.ProductGroup))
                        return child;
                }
            }

            return productMatch;
        }

        /// <summary>
        /// True only when the product ids match and IsSameProductGroup holds for the two groups.
        /// </summary>
        private static bool IsMatchingGroupedModifier(IOrderModifierItem modifier, IProductGroup groupProductGroup, IProduct product)
        {
            if (modifier == null)
                throw new ArgumentNullException(nameof(modifier));

            return modifier.Product?.Id == product?.Id &&
                   IsSameProductGroup(modifier.ProductGroup, groupProductGroup);
        }

        /// <summary>
        /// Two null groups are equal; one null group never equals a non-null one; otherwise the ids
        /// are compared.
        /// </summary>
        private static bool IsSameProductGroup(IProductGroup leftGroup, IProductGroup rightGroup)
        {
            if (leftGroup == null || rightGroup == null)
            {
                return leftGroup == null && rightGroup == null;
            }

            return leftGroup.Id == rightGroup.Id;
        }

        /// <summary>
        /// Builds a map of modifier product ID to (kitchen ID, IsSeparate) from kitchenOrder.Items data.
        /// This map is used to determine if a hidden default modifier belongs to a different production place
        /// than its parent dish.
        /// </summary>
        private static Dictionary<Guid, (Guid? KitchenId, bool IsSeparate)> BuildModifierKitchenMap(IKitchenOrder kitchenOrder)
        {
            var map = new Dictionary<Guid, (Guid?, bool)>();

            if (kitchenOrder?.Items == null)
                return map;

            // Items are visited in kitchen order sequence, and compound items in the order common,
            // primary, secondary, which decides which entry wins below.
            foreach (var item in kitchenOrder.Items)
            {
                if (item is IKitchenOrderProductItem productItem)
                {
                    CollectModifiersFromKitchen(productItem.Modifiers, map);
                }
                else if (item is IKitchenOrderCompoundItem compoundItem)
                {
                    CollectModifiersFromKitchen(compoundItem.CommonModifiers, map);
                    CollectModifiersFromKitchen(compoundItem.PrimaryComponent?.Modifiers, map);
                    CollectModifiersFromKitchen(compoundItem.SecondaryComponent?.Modifiers, map);
                }
            }

            return map;
        }

        private static void CollectModifiersFromKitchen(IEnumerable<IKitchenOrderModifierItem> modifiers,
            Dictionary<Guid, (Guid? KitchenId, bool IsSeparate)> map)
        {
            if (modifiers == null)
                return;

            foreach (var modifier in modifiers)
            {
                if (modifier?.Product == null)
                    continue;

                var productId = modifier.Product.Id;
                // The first modifier seen for a product wins. Later ones with the same product,
                // even at another kitchen or with another separate flag, are ignored.
                if (!map.ContainsKey(productId))
                {
                    map[productId] = (modifier.Kitchen?.Id, modifier.IsSeparate);
                }
            }
        }

        /// <summary>
        /// Determines whether a hidden default group modifier is separate or belongs to a different production place (цех)
        /// than the parent dish.
        /// </summary>
        private static bool IsSeparateDeletedModifier(IFixedChildModifier modifier, Guid? parentKitchenId,
            Dictionary<Guid, (Guid? KitchenId, bool IsSeparate)> modifierKitchenMap)
        {
            // Without a parent kitchen, or when the product does not appear in the kitchen order,
            // the hidden default stays with the dish.
            if (modifier?.Product == null || !parentKitchenId.HasValue)
                return false;

            if (!modifierKitchenMap.TryGetValue(modifier.Product.Id, out var data))
                return false;

            if (data.IsSeparate)
                return true;

            // A known kitchen that differs from the parent's moves the entry away from the dish.
            // An unknown kitchen keeps it.
            if (data.KitchenId.HasValue && data.KitchenId.Value != parentKitchenId.Value)
                return true;

            return false;
        }

        /// <summary>
        /// Gets the templated modifier params of the product, caching them by product id.
        /// </summary>
        private static IReadOnlyList<ITemplatedModifierParams> GetTemplatedModifierParams(IProduct parentProduct,
            IDictionary<Guid, IReadOnlyList<ITemplatedModifierParams>> templatedModifierParamsCache)
        {
            if (parentProduct == null)
                return null;

            // A cached null is returned too, since TryGetValue succeeds for a stored null, so a
            // product without templates is queried only once per build.
            if (templatedModifierParamsCache != null && templatedModifierParamsCache.TryGetValue(parentProduct.Id, out var cached))
                return cached;

            var templatedModifierParams = PluginContext.Operations.TryGetTemplatedModifiersParamsByProduct(parentProduct);
            // A null cache argument still works; the operations are then queried on every call.
            if (templatedModifierParamsCache != null)
                templatedModifierParamsCache[parentProduct.Id] = templatedModifierParams;

            return templatedModifierParams;
        }

        /// <summary>Создает элемент модели блюда для экрана KDS</summary>
        /// <param name="order">Заказ, из которого берется блюдо</param>
        /// <param name="orderItemProduct">Блюдо из заказа</param>
        /// <param name="currencySettings">Настройки отображения валюты</param>
        /// <param name="kitchenItem">Блюдо в производстве</param>
        /// <param name="screen">Конфиг экрана</param>
        /// <param name="packedStatusOnCookingEnabled">Включен ли статус "Собран"</param>
        /// <returns>Элемент модели блюда для экрана KDS</returns>
        /// <exception cref="ArgumentNullException">Один из аргументов равен null</exception>
        private KitchenOrderItem CreateProductKitchenOrderItem(
            IOrder order,
            IOrderProductItem orderItemProduct,
            ICurrencySettings currencySettings,
            IKitchenOrderCookingItem kitchenItem = null,
            KdsScreenDto screen = null,
            bool packedStatusOnCookingEnabled = false,
            int sortOrderRank = int.MaxValue)
        {
            if (orderItemProduct == null)
                throw new ArgumentNullException(nameof(orderItemProduct));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            // Product of the order item is dereferenced directly, so it must be set; Kitchen may
            // be null.
            var productName = string.IsNullOrWhiteSpace(orderItemProduct.Product.KitchenName)
                ? orderItemProduct.Product.Name
                : orderItemProduct.Product.KitchenName;

            var sizeName = string.IsNullOrWhiteSpace(orderItemProduct.Size?.KitchenName)
                ? orderItemProduct.Size?.Name
                : orderItemProduct.Size?.KitchenName;

            var productKey = (productName.Trim()) ?? "Unknown";
            var kitchenStatus = CalculateKitchenItemStatus(order, kitchenItem, packedStatusOnCookingEnabled);

            // The row id is the kitchen item's id, or Guid.Empty without one. The item guid is the
            // order item's id, which CalculateOrderWithWriteOff compares against later.
            var result = new KitchenOrderItem(
                id: kitchenItem?.Id ?? Guid.Empty,
                name: productKey.Trim(),
                kitchenStatus,
                itemGuid: orderItemProduct.Id.ToString(),
                amount: FormatItemAmount(orderItemProduct.Amount),
                sizeName: sizeName,
                deleted: false)
            {
                SourceCookingItem = kitchenItem,
                KitchenName = orderItemProduct.Kitchen?.Name
            };

            // KitchenId prefers the kitchen item's kitchen, while KitchenName above comes from the
            // order item's kitchen.
            result.KitchenId = (kitchenItem?.Kitchen?.Id) ?? orderItemProduct.Kitchen?.Id;
            // The color is requested for the kitchen item's kitchen, which is null when there is
            // no kitchen item.
            result.CookingPlaceColor = _cookingPlaceColorProvider.GetColor(kitchenItem?.Kitchen, GetRoleDisplaySettings(screen)?.ShowCookingPlaceColor == true);
            result.SortOrderRank = sortOrderRank;
            result.SortFastCode = orderItemProduct.Product.FastCode;

            // Timing, course, comment and predicate data exist only with a kitchen item. Without
            // one, the row keeps its defaults and a warning is logged.
            if (kitchenItem != null)
            {
                result.Comment = kitchenItem.Comment?.Deleted == false ? kitchenItem.Comment.Comment : null;
                result.Deleted = kitchenItem.Deleted;
                // The per-row write-off flag is set from a non-zero WriteoffType on the order
                // item's deletion method.
                result.WithWriteOff = (orderItemProduct.DeletionMethod?.RemovalType?.WriteoffType ?? 0) != 0;

                if (kitchenItem.Deleted)
                {
                    PluginContext.Log.Info(
                        $"[WithWriteOff] Item '{productKey}' (id={orderItemProduct.Id}): deleted={kitchenItem.Deleted}, " +
                        $"writeoffType={orderItemProduct.DeletionMethod?.RemovalType?.WriteoffType}, withWriteOff={result.WithWriteOff}");
                }
                result.ServeTime = kitchenItem.ServeTime;
                result.CookingTime = kitchenItem.CookingTime;
                result.EstimatedCookingBeginTime = kitchenItem.EstimatedCookingBeginTime;
                result.ProcessingCompleteTime = kitchenItem.ProcessingCompleteTime;

                // Each time is converted to UTC, and blank dates become null.
                result.PrintTime = NormalizeTime(kitchenItem.PrintTime);
                result.Processing1BeginTime = NormalizeTime(kitchenItem.Processing1BeginTime);
                result.Processing2BeginTime = NormalizeTime(kitchenItem.Processing2BeginTime);
                result.Processing3BeginTime = NormalizeTime(kitchenItem.Processing3BeginTime);
                result.Processing4BeginTime = NormalizeTime(kitchenItem.Processing4BeginTime);
                result.IsCookingStarted = kitchenItem.IsCookingStarted;
                result.Course = MapCourse(kitchenItem.Course, productKey);

                var processingStatus = kitchenItem.ProcessingStatus;
                result.CookingStatus = processingStatus.MapToWebKitchenStatus(kitchenItem.EstimatedCookingBeginTime.HasValue);

                // Same predicate rules as ApplyScreenPredicatesToItem: the first predicate of this
                // place matching the web status sets the bump target and read-only flag, and a
                // deleted row ends up editable.
                var placePredicates = screen?.MainItemPredicates
                    ?.Where(x => x.ProductionPlace == kitchenItem.Kitchen?.Id)
                    .ToList();

                if (placePredicates != null && placePredicates.Any())
                {
                    var webStatus = processingStatus.MapToWebKitchenStatusInt(kitchenItem.EstimatedCookingBeginTime.HasValue);
                    var predicate = placePredicates.FirstOrDefault(x => (int)x.ShowStatus == webStatus);

                    if (predicate != null)
                    {
                        // The predicate's bump target is kept both as a processing status, for
                        // sending the bump, and as a KDS status, which
                        // UpdateDishReadOnlyForSeparateModifiers compares against.
                        result.BumpToProcessingStatus = predicate.BumpToStatus?.MapToProcessingStatus();
                        result.BumpToKdsStatus = result.BumpToProcessingStatus.HasValue
                            ? MapBumpTargetKdsStatus(result.BumpToProcessingStatus.Value, packedStatusOnCookingEnabled)
                            : (KDSItemKitchenStatus?)null;
                        result.IsReadOnly = !predicate.BumpToStatus.HasValue;
                        result.IsFinalState = !placePredicates.Any(x =>
                            x.ProductionPlace == kitchenItem.Kitchen.Id &&
                            x.ShowStatus == predicate.BumpToStatus);
                    }
                    else
                    {
                        result.IsReadOnly = true;
                    }

                    if (result.Deleted)
                    {
                        result.IsReadOnly = false;
                    }
                }
            }
            else
            {
                PluginContext.Log.Warn($"Empty kitchenItem {productKey}");
            }

            return result;
        }

        /// <summary>Создает элемент модели комбо-блюда для экрана KDS</summary>
        /// <param name="order">Заказ, из которого берется блюдо</param>
        /// <param name="orderItemProduct">Блюдо из заказа</param>
        /// <param name="currencySettings">Настройки отображения валюты</param>
        /// <param name="kitchenItem">Блюдо в производстве</param>
        /// <param name="screen">Конфиг экрана</param>
        /// <param name="packedStatusOnCookingEnabled">Включен ли статус "Собран"</param>
        /// <returns>Элемент модели комбо-блюда для экрана KDS</returns>
        /// <exception cref="ArgumentNullException">Один из аргументов равен null</exception>
        private KitchenOrderItem CreateCompoundKitchenOrderItem(
            IOrder order,
            IOrderCompoundItem orderItemProduct,
            ICurrencySettings currencySettings,
            IKitchenOrderCookingItem kitchenItem = null,
            KdsScreenDto screen = null,
            bool packedStatusOnCookingEnabled = false,
            int sortOrderRank = int.MaxValue)
        {
            // Mirrors the product version: the name and fast code come from the primary
            // component's product, which must be set, and the amount from the primary component.
            if (orderItemProduct == null)
                throw new ArgumentNullException(nameof(orderItemProduct));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            // PrimaryComponent and its product are dereferenced directly, so they must be set; the
            // item's Kitchen may be null.
            var productName = string.IsNullOrWhiteSpace(orderItemProduct.PrimaryComponent.Product.KitchenName)
                ? orderItemProduct.PrimaryComponent.Product.Name
                : orderItemProduct.PrimaryComponent.Product.KitchenName;

            var sizeName = string.IsNullOrWhiteSpace(orderItemProduct.Size?.KitchenName)
                ? orderItemProduct.Size?.Name
                : orderItemProduct.Size?.KitchenName;

            var productKey = (productName.Trim()) ?? "Unknown";
            var kitchenStatus = CalculateKitchenItemStatus(order, kitchenItem, packedStatusOnCookingEnabled);

            var result = new KitchenOrderItem(
                id: kitchenItem?.Id ?? Guid.Empty,
                name: productKey.Trim(),
                kitchenStatus,
                itemGuid: orderItemProduct.Id.ToString(),
                amount: FormatItemAmount(orderItemProduct.PrimaryComponent?.Amount ?? 0),
                sizeName: sizeName,
                deleted: false)
            {
                SourceCookingItem = kitchenItem,
                KitchenName = orderItemProduct.Kitchen?.Name
            };

            result.KitchenId = (kitchenItem?.Kitchen?.Id) ?? orderItemProduct.Kitchen?.Id;
            result.CookingPlaceColor = _cookingPlaceColorProvider.GetColor(kitchenItem?.Kitchen, GetRoleDisplaySettings(screen)?.ShowCookingPlaceColor == true);
            result.SortOrderRank = sortOrderRank;
            result.SortFastCode = orderItemProduct.PrimaryComponent.Product.FastCode;

            if (kitchenItem != null)
            {
                result.Comment = kitchenItem.Comment?.Deleted == false ? kitchenItem.Comment.Comment : null;
                result.Deleted = kitchenItem.Deleted;
                // The write-off flag comes from the compound item's own deletion method, not from
                // its components.
                result.WithWriteOff = (orderItemProduct.DeletionMethod?.RemovalType?.WriteoffType ?? 0) != 0;

                if (kitchenItem.Deleted)
                {
                    PluginContext.Log.Info(
                        $"[WithWriteOff] CompoundItem '{productKey}' (id={orderItemProduct.Id}): deleted={kitchenItem.Deleted}, " +
                        $"writeoffType={orderItemProduct.DeletionMethod?.RemovalType?.WriteoffType}, withWriteOff={result.WithWriteOff}");
                }
                result.ServeTime = kitchenItem.ServeTime;
                result.CookingTime = kitchenItem.CookingTime;
                result.EstimatedCookingBeginTime = kitchenItem.EstimatedCookingBeginTime;
                result.ProcessingCompleteTime = kitchenItem.ProcessingCompleteTime;

                result.PrintTime = NormalizeTime(kitchenItem.PrintTime);
                result.Processing1BeginTime = NormalizeTime(kitchenItem.Processing1BeginTime);
                result.Processing2BeginTime = NormalizeTime(kitchenItem.Processing2BeginTime);
                result.Processing3BeginTime = NormalizeTime(kitchenItem.Processing3BeginTime);
                result.Processing4BeginTime = NormalizeTime(kitchenItem.Processing4BeginTime);
                result.IsCookingStarted = kitchenItem.IsCookingStarted;
                result.Course = MapCourse(kitchenItem.Course, productKey);

                var processingStatus = kitchenItem.ProcessingStatus;
                result.CookingStatus = processingStatus.MapToWebKitchenStatus(kitchenItem.EstimatedCookingBeginTime.HasValue);

                // Same predicate rules as for product rows, keyed on the kitchen item's production
                // place.
                var placePredicates = screen?.MainItemPredicates
                    ?.Where(x => x.ProductionPlace == kitchenItem.Kitchen?.Id)
                    .ToList();

                if (placePredicates != null && placePredicates.Any())
                {
                    var webStatus = processingStatus.MapToWebKitchenStatusInt(kitchenItem.EstimatedCookingBeginTime.HasValue);
                    var predicate = placePredicates.FirstOrDefault(x => (int)x.ShowStatus == webStatus);

                    if (predicate != null)
                    {
                        result.BumpToProcessingStatus = predicate.BumpToStatus?.MapToProcessingStatus();
                        result.BumpToKdsStatus = result.BumpToProcessingStatus.HasValue
                            ? MapBumpTargetKdsStatus(result.BumpToProcessingStatus.Value, packedStatusOnCookingEnabled)
                            : (KDSItemKitchenStatus?)null;
                        result.IsReadOnly = !predicate.BumpToStatus.HasValue;
                        result.IsFinalState = !placePredicates.Any(x =>
                            x.ProductionPlace == kitchenItem.Kitchen?.Id &&
                            x.ShowStatus == predicate.BumpToStatus);
                    }
                    else
                    {
                        result.IsReadOnly = true;
                    }

                    if (result.Deleted)
                    {
                        result.IsReadOnly = false;
                    }
                }
            }
            else
            {
                PluginContext.Log.Warn($"Empty kitchenItem {productKey}");
            }

            return result;
        }

        /// <summary>Создает элемент модели модификатора для экрана KDS</summary>
        /// <param name="orderItemModifier">Модификатор из заказа</param>
        /// <returns>Элемент модели модификатора для экрана KDS</returns>
        /// <exception cref="ArgumentNullException">Один из аргументов равен null</exception>
        private KitchenOrderModifier CreateAssignedModifierKitchenOrderItem(
            IOrderModifierItem orderItemModifier,
            bool amountIndependentOfParentAmount,
            decimal parentAmount = 0,
            bool isSplitted = false,
            Guid? parentKitchenId = null,
            KDSItemKitchenStatus parentKitchenStatus = KDSItemKitchenStatus.Unknown,
            IKitchenOrder kitchenOrder = null,
            bool packedStatusOnCookingEnabled = false,
            KdsScreenDto screen = null,
            IOrder order = null,
            string amountDisplayString = null,
            int sortOrderRank = 0)
        {
            if (orderItemModifier == null) throw new ArgumentNullException(nameof(orderItemModifier));

            // The per-portion amount only feeds the fallback string, used when the caller passes
            // no amount string. Example: Amount 3 on a dish with amount 3 gives 1, or 2 when
            // isSplitted doubles it. An independent modifier keeps 3.
            var perPortionAmount = orderItemModifier.Amount;
            if (!amountIndependentOfParentAmount)
            {
                if (parentAmount > 1)
                {
                    perPortionAmount = orderItemModifier.Amount / parentAmount;
                }
            }
            if (isSplitted) perPortionAmount *= 2;

            var modifierKey = string.IsNullOrWhiteSpace(orderItemModifier.Product.KitchenName)
                ? orderItemModifier.Product.Name?.Trim()
                : orderItemModifier.Product.KitchenName.Trim();

            // Starts with Unknown status. The status is set below, either from the kitchen
            // counterpart or inherited from the parent.
            var modifierItem = new KitchenOrderModifier(
                orderItemModifier.Id,
                modifierKey ?? "Unknown",
                KDSItemKitchenStatus.Unknown,
                orderItemModifier.Id.ToString(),
                amountDisplayString ?? FormatAbsoluteModifierAmount(perPortionAmount, amountIndependentOfParentAmount),
                null,
                false)
            {
                Deleted = orderItemModifier.Deleted,
                WithWriteOff = (orderItemModifier.DeletionMethod?.RemovalType?.WriteoffType ?? 0) != 0,
                KitchenName = orderItemModifier.Kitchen?.Name,
                KitchenId = orderItemModifier.Kitchen?.Id,
                CookingPlaceColor = _cookingPlaceColorProvider.GetColor(orderItemModifier.Kitchen, GetRoleDisplaySettings(screen)?.ShowCookingPlaceColor == true),
                SortOrderRank = sortOrderRank,
                SortFastCode = orderItemModifier.Product.FastCode
            };

            if (orderItemModifier.Deleted)
            {
                PluginContext.Log.Info(
                    $"[WithWriteOff] Modifier '{modifierKey}' (id={orderItemModifier.Id}): deleted={orderItemModifier.Deleted}, " +
                    $"writeoffType={orderItemModifier.DeletionMethod?.RemovalType?.WriteoffType}, withWriteOff={modifierItem.WithWriteOff}");
            }

            // The kitchen counterpart is matched by BaseOrderModifierId across every item of the
            // kitchen order, not only the parent's.
            var modifierKitchenItem = FindKitchenOrderModifier(kitchenOrder, orderItemModifier.Id);
            if (modifierKitchenItem != null)
            {
                modifierItem.SourceModifierItem = modifierKitchenItem;
                modifierItem.ServeTime = modifierKitchenItem.ServeTime;
                modifierItem.CookingTime = modifierKitchenItem.CookingTime;
                modifierItem.EstimatedCookingBeginTime = modifierKitchenItem.EstimatedCookingBeginTime;
                modifierItem.ProcessingCompleteTime = modifierKitchenItem.ProcessingCompleteTime;
                modifierItem.Processing1BeginTime = NormalizeTime(modifierKitchenItem.Processing1BeginTime);
                modifierItem.Processing2BeginTime = NormalizeTime(modifierKitchenItem.Processing2BeginTime);
                modifierItem.Processing3BeginTime = NormalizeTime(modifierKitchenItem.Processing3BeginTime);
                modifierItem.Processing4BeginTime = NormalizeTime(modifierKitchenItem.Processing4BeginTime);

                var kitchenStatus = modifierKitchenItem.ProcessingStatus;
                modifierItem.CookingStatus = kitchenStatus.MapToWebKitchenStatus(modifierKitchenItem.EstimatedCookingBeginTime.HasValue);
                // The status comes from the counterpart's own processing data, but a deleted base
                // order still makes it Cancelled.
                modifierItem.KitchenStatus = CalculateKitchenModifierStatus(order, modifierKitchenItem, modifierKitchenItem.ProcessingStatus, packedStatusOnCookingEnabled);

                // Override kitchen info with the actual kitchen item
                if (modifierKitchenItem.Kitchen != null)
                {
                    modifierItem.KitchenId = modifierKitchenItem.Kitchen.Id;
                    modifierItem.KitchenName = modifierKitchenItem.Kitchen.Name;
                }
            }
            else
            {
                // Without a counterpart, the modifier shows the parent row's status.
                modifierItem.KitchenStatus = parentKitchenStatus;
            }

            var modifierKitchenId = modifierItem.KitchenId ?? orderItemModifier.Kitchen?.Id;
            // A modifier is separate only if its kitchen has its own screen, and it is either
            // flagged separate or cooked at a kitchen other than the parent's. A modifier at a
            // kitchen without a screen is never separate.
            var isSeparateModifier = HasKitchenScreen(modifierKitchenId) &&
                                     (orderItemModifier.IsSeparate ||
                                      (parentKitchenId.HasValue && modifierKitchenId.HasValue &&
                                       parentKitchenId.Value != modifierKitchenId.Value));

            modifierItem.IsSeparate = isSeparateModifier;

            // Separate modifiers with a counterpart get read-only and final-state flags from their
            // own kitchen's predicates, using the same rules as rows but storing no bump target.
            if (isSeparateModifier && modifierKitchenItem != null && screen != null)
            {
                var placePredicates = screen.MainItemPredicates
                    ?.Where(x => x.ProductionPlace == modifierKitchenItem.Kitchen?.Id)
                    .ToList();

                if (placePredicates != null && placePredicates.Any())
                {
                    var kitchenStatus = modifierKitchenItem.ProcessingStatus;
                    var estimated = modifierKitchenItem.EstimatedCookingBeginTime.HasValue;
                    var kdsStatus = kitchenStatus.MapToWebKitchenStatusInt(estimated);
                    var predicate = placePredicates.FirstOrDefault(x => (int)x.ShowStatus == kdsStatus);

                    if (predicate != null)
                    {
                        modifierItem.IsReadOnly = !predicate.BumpToStatus.HasValue;
                        modifierItem.IsFinalState = !placePredicates.Any(x =>
                            x.ProductionPlace == modifierKitchenItem.Kitchen.Id &&
                            x.ShowStatus == predicate.BumpToStatus);
                    }
                    else
                    {
                        modifierItem.IsReadOnly = true;
                    }

                    if (orderItemModifier.Deleted)
                    {
                        modifierItem.IsReadOnly = false;
                    }
                }
            }

            return modifierItem;
        }

        /// <summary>
        /// Finds the kitchen order modifier matching the given order modifier ID.
        /// Searches through all product items and compound item components.
        /// </summary>
        private static IKitchenOrderModifierItem FindKitchenOrderModifier(IKitchenOrder kitchenOrder, Guid modifierId)
        {
            // Guid.Empty never matches. The first match wins, and compound items are searched
            // primary, secondary, then common.
            if (kitchenOrder?.Items == null || modifierId == Guid.Empty)
                return null;

            foreach (var item in kitchenOrder.Items)
            {
                if (item is IKitchenOrderProductItem productItem)
                {
                    var found = FindKitchenModifier(productItem.Modifiers, modifierId);
                    if (found != null)
                        return found;
                }
                else if (item is IKitchenOrderCompoundItem compoundItem)
                {
                    var found = FindKitchenModifier(compoundItem.PrimaryComponent?.Modifiers, modifierId)
                             ?? FindKitchenModifier(compoundItem.SecondaryComponent?.Modifiers, modifierId)
                             ?? FindKitchenModifier(compoundItem.CommonModifiers, modifierId);
                    if (found != null)
                        return found;
                }
            }

            return null;
        }

        private static IKitchenOrderModifierItem FindKitchenModifier(IEnumerable<IKitchenOrderModifierItem> modifiers, Guid modifierId)
        {
            if (modifiers == null)
                return null;

            return modifiers.FirstOrDefault(m => m.BaseOrderModifierId == modifierId);
        }

        /// <summary>
        /// Builds the entry for a hidden default modifier. The amount string compares an actual 0
        /// against the default with hide-if-default on, and the row has no id, guid or kitchen
        /// data.
        /// </summary>
        private KitchenOrderModifier CreateDeletedModifierKitchenOrderItem(
            IFixedChildModifier zeroAmountModifier,
            bool showDeltaAmount,
            bool deleted = false)
        {
            if (zeroAmountModifier == null)
                throw new ArgumentNullException(nameof(zeroAmountModifier));

            var name = string.IsNullOrWhiteSpace(zeroAmountModifier.Product.KitchenName)
                ? zeroAmountModifier.Product.Name?.Trim()
                : zeroAmountModifier.Product.KitchenName.Trim();

            var amount = ModifierAmountHelper.CalculateModifierAmountString(
                0,
                zeroAmountModifier.DefaultAmount,
                true,
                false,
                zeroAmountModifier.AmountIndependentOfParentAmount,
                showDeltaAmount);

            return new KitchenOrderModifier(
                Guid.Empty,
                name,
                KDSItemKitchenStatus.Unknown,
                string.Empty,
                amount,
                null,
                deleted);
        }

        /// <summary>
        /// Remote amounts use the same total-or-per-portion choice as local ones, then plain
        /// absolute formatting.
        /// </summary>
        private string GetRemoteModifierAmountDisplayString(
            decimal modifierAmount,
            decimal parentAmount,
            bool isAmountIndependentOfParentAmount,
            KdsScreenDto screen)
        {
            var displayAmount = GetDisplayModifierAmount(
                modifierAmount,
                parentAmount,
                isAmountIndependentOfParentAmount,
                screen);
            return FormatAbsoluteModifierAmount(displayAmount, isAmountIndependentOfParentAmount);
        }

        /// <summary>
        /// Returns the total amount when auto-multiply applies, otherwise the per-portion amount.
        /// </summary>
        private decimal GetDisplayModifierAmount(
            decimal totalModifierAmount,
            decimal parentAmount,
            bool amountIndependentOfParentAmount,
            KdsScreenDto screen)
        {
            if (!ShouldDisplayTotalModifierAmount(screen, parentAmount, amountIndependentOfParentAmount))
            {
                return GetConventionalModifierAmount(totalModifierAmount, parentAmount, amountIndependentOfParentAmount);
            }

            return totalModifierAmount;
        }

        /// <summary>
        /// Example: 6 with parent 3 gives 2; 6 with parent 1 or 0, or with an independent amount,
        /// gives 6. Division happens only for parents above 1, so a zero parent never divides.
        /// </summary>
        private static decimal GetConventionalModifierAmount(
            decimal totalModifierAmount,
            decimal parentAmount,
            bool amountIndependentOfParentAmount)
        {
            if (amountIndependentOfParentAmount || parentAmount <= 1)
                return totalModifierAmount;

            return totalModifierAmount / parentAmount;
        }

        /// <summary>
        /// Showing the total requires a parent amount above 1, an amount that depends on the
        /// parent, and auto-multiply enabled for the screen's role.
        /// </summary>
        private bool ShouldDisplayTotalModifierAmount(
            KdsScreenDto screen,
            decimal parentAmount,
            bool amountIndependentOfParentAmount)
        {
            return !amountIndependentOfParentAmount
                   && parentAmount > 1
                   && IsAutoMultiplyModifiersEnabled(screen);
        }

        /// <summary>
        /// Null without a screen role, without cached roles, or when the role is missing from the
        /// settings.
        /// </summary>
        private RoleDisplaySettings GetRoleDisplaySettings(KdsScreenDto screen)
        {
            if (screen?.RoleGuid == null)
                return null;

            var settings = _settingsService.GetCached();
            if (settings?.Roles == null)
                return null;

            return settings.Roles.TryGetValue(screen.RoleGuid.Value, out var roleDto) ? roleDto?.Display : null;
        }

        /// <summary>
        /// Relative modifier amount mode turns auto-multiply off even when AutoMultiplyModifiers is
        /// set. Missing role settings also mean off.
        /// </summary>
        private bool IsAutoMultiplyModifiersEnabled(KdsScreenDto screen)
        {
            var display = GetRoleDisplaySettings(screen);
            if (display == null)
                return false;

            if (display.RelativeModifierAmount)
                return false;

            return display.AutoMultiplyModifiers;
        }

        /// <summary>
        /// True only when the role's display settings enable relative modifier amounts.
        /// </summary>
        private bool IsRelativeModifierAmountEnabled(KdsScreenDto screen)
        {
            return GetRoleDisplaySettings(screen)?.RelativeModifierAmount == true;
        }

        /// <summary>
        /// Negative amounts give null. Other amounts are formatted by the same item-amount helper
        /// used for dish amounts.
        /// </summary>
        private static string FormatAbsoluteModifierAmount(decimal amount, bool isAmountIndependentOfParentAmount)
        {
            var normalized = NormalizeAmount(amount);
            if (normalized == null)
                return null;

            return ModifierAmountHelper.CalculateItemAmountString(normalized.Value);
        }

        private static string FormatItemAmount(decimal amount)
        {
            var normalized = NormalizeAmount(amount);
            if (normalized == null)
                return null;

            return ModifierAmountHelper.CalculateItemAmountString(normalized.Value);
        }

        /// <summary>
        /// Zero is kept; only negative values become null.
        /// </summary>
        private static decimal? NormalizeAmount(decimal amount)
        {
            return amount < 0 ? null : (decimal?)amount;
        }

        /// <summary>
        /// Maps each root item id to its position in the collection's enumeration order. A
        /// duplicated id keeps its last position.
        /// </summary>
        private static Dictionary<Guid, int> BuildOrderRanks(IReadOnlyCollection<IOrderRootItem> orderItems)
        {
            var ranks = new Dictionary<Guid, int>();
            if (orderItems == null)
                return ranks;

            var i = 0;
            foreach (var item in orderItems)
            {
                ranks[item.Id] = i++;
            }

            return ranks;
        }

        /// <summary>
        /// Null for a kitchen order without items; otherwise the smallest item print time.
        /// </summary>
        private static DateTime? GetKitchenOrderOpenTime(IKitchenOrder kitchenOrder)
        {
            if (kitchenOrder?.Items == null || kitchenOrder.Items.Count == 0)
                return null;

            return kitchenOrder.Items
                .Min(item => item.PrintTime);
        }

        /// <summary>
        /// Whether the packed status is enabled is passed through so the mapper can choose the bump
        /// target's KDS status.
        /// </summary>
        private static KDSItemKitchenStatus MapBumpTargetKdsStatus(
            KitchenOrderItemProcessingStatus kitchenOrderStatus,
            bool packedStatusOnCookingEnabled)
        {
            return KitchenItemStatusMapper.MapBumpTargetStatus(kitchenOrderStatus, packedStatusOnCookingEnabled);
        }

        /// <summary>
        /// Same fold as CalculateOrderKitchenStatusFromItems, except that a deleted base order
        /// forces Cancelled before any row is looked at.
        /// </summary>
        private static KDSOrderKitchenStatus CalculateOrderKitchenStatus(IOrder order, KitchenOrder resultOrder)
        {
            if (order != null && order.Status == OrderStatus.Deleted)
                return KDSOrderKitchenStatus.Cancelled;

            if (resultOrder.Items == null)
                return KDSOrderKitchenStatus.New;

            var activeItems = resultOrder.Items
                .Where(item => item != null && !item.Deleted)
                .ToList();

            if (!activeItems.Any())
            {
                if (resultOrder.Items.Any(item => item != null && item.Deleted))
                    return KDSOrderKitchenStatus.Cancelled;
                return KDSOrderKitchenStatus.New;
            }
            
            // As in the item-only fold, a separate row with an unfiltered modifier list counts
            // only through its modifiers.
            var itemStatuses = activeItems
                .Where(item => !(item.IsSeparate && item.UnfilteredSeparateModifiers != null))
                .Select(item => item.KitchenStatus)
                .ToList();

            var modifierStatuses = activeItems
                .SelectMany(item => item.Modifiers.Where(m => m != null && !m.Deleted))
                .Select(m => m.KitchenStatus)
                .ToList();

            var statuses = itemStatuses.Concat(modifierStatuses).ToList();

            statuses = statuses.Where(s => s != KDSItemKitchenStatus.Unknown).ToList();

            if (statuses.Count == 0)
                return KDSOrderKitchenStatus.New;

            if (statuses.All(status => status == KDSItemKitchenStatus.Served))
                return KDSOrderKitchenStatus.Served;

            if (statuses.Any(status => status == KDSItemKitchenStatus.Packed))
            {
                if (statuses.All(status => status == KDSItemKitchenStatus.Packed || status == KDSItemKitchenStatus.Served))
                    return KDSOrderKitchenStatus.Packed;
            }

            if (statuses.Any(status => status == KDSItemKitchenStatus.Processed))
            {
                if (statuses.All(status => status == KDSItemKitchenStatus.Processed || status == KDSItemKitchenStatus.Packed || status == KDSItemKitchenStatus.Served))
                    return KDSOrderKitchenStatus.Processed;
            }

            if (statuses.Any(status => status == KDSItemKitchenStatus.Processing1 || status == KDSItemKitchenStatus.Processing2 ||
                                       status == KDSItemKitchenStatus.Processing3 || status == KDSItemKitchenStatus.Processing4))
            {
                return KDSOrderKitchenStatus.Processing;
            }

            if (statuses.Any(status => status == KDSItemKitchenStatus.ReadyToCook))
                return KDSOrderKitchenStatus.ReadyToCook;

            if (statuses.Any(status => status == KDSItemKitchenStatus.Waiting))
                return KDSOrderKitchenStatus.New;

            if (statuses.All(status => status == KDSItemKitchenStatus.Cancelled))
                return KDSOrderKitchenStatus.Cancelled;

            var nonCancelledStatuses = statuses.Where(s => s != KDSItemKitchenStatus.Cancelled).ToList();
            if (!nonCancelledStatuses.Any())
                return KDSOrderKitchenStatus.Cancelled;

            var formattedStatuses = string.Join(", ", statuses.GroupBy(s => s).Select(g => $"{g.Key}={g.Count()}"));
            PluginContext.Log.Error($"Unable to determine kitchen order status. Order ID: {order?.Id}, Items count: {activeItems.Count}, Statuses: [{formattedStatuses}]");
            return KDSOrderKitchenStatus.Unknown;
        }

        /// <summary>
        /// A deleted order makes every row Cancelled. Otherwise the kitchen item decides through
        /// KitchenItemStatusMapper. Without a kitchen item, a closed order gives Served, a bill
        /// gives Processing1, and any other status gives Waiting. order must be non-null.
        /// </summary>
        private static KDSItemKitchenStatus CalculateKitchenItemStatus(IOrder order, IKitchenOrderCookingItem kitchenItem, bool packedStatusOnCookingEnabled)
        {
            if (order.Status == OrderStatus.Deleted)
                return KDSItemKitchenStatus.Cancelled;

            if (kitchenItem != null)
            {
                var estimated = kitchenItem.EstimatedCookingBeginTime.HasValue;
                return KitchenItemStatusMapper.MapRowStatus(kitchenItem.ProcessingStatus, packedStatusOnCookingEnabled, estimated, kitchenItem.Deleted);
            }
            else if (order.Status == OrderStatus.Closed)
                return KDSItemKitchenStatus.Served;
            else if (order.Status == OrderStatus.Bill)
                return KDSItemKitchenStatus.Processing1;
            else
                return KDSItemKitchenStatus.Waiting;
        }

        /// <summary>
        /// Same rules for a modifier. The processing status is passed separately, and the caller
        /// above passes the counterpart's own status.
        /// </summary>
        private static KDSItemKitchenStatus CalculateKitchenModifierStatus(IOrder order, IKitchenOrderModifierItem modifierKitchenItem,
            KitchenOrderItemProcessingStatus status, bool packedStatusOnCookingEnabled)
        {
            if (order.Status == OrderStatus.Deleted)
                return KDSItemKitchenStatus.Cancelled;

            if (modifierKitchenItem != null)
            {
                var estimated = modifierKitchenItem.EstimatedCookingBeginTime.HasValue;
                return KitchenItemStatusMapper.MapRowStatus(status, packedStatusOnCookingEnabled, estimated, modifierKitchenItem.Deleted);
            }
            else if (order.Status == OrderStatus.Closed)
                return KDSItemKitchenStatus.Served;
            else if (order.Status == OrderStatus.Bill)
                return KDSItemKitchenStatus.Processing1;
            else
                return KDSItemKitchenStatus.Waiting;
        }

        /// <summary>
        /// Example: course 3 and course -1 are kept; 25 or -2 is logged as a warning and becomes
        /// null.
        /// </summary>
        private static int? MapCourse(OrderItemCourse course, string itemName)
        {
            var value = (int)course;

            if (value >= -1 && value <= 20)
                return value;

            PluginContext.Log.Warn($"Item '{itemName}' has invalid Course value: {value}. Expected -1..20. Setting Course to null.");
            return null;
        }

        /// <summary>
        /// Converts the time to UTC, normalizing blank times to null.
        /// </summary>
        private static DateTime? NormalizeTime(DateTime time)
        {
            // Default, minimum and maximum dates all count as blank.
            if (time == default(DateTime) || time == DateTime.MinValue || time == DateTime.MaxValue)
                return null;

            if (time.Kind == DateTimeKind.Utc)
                return time;

            // A time without a kind is read as the machine's local time and then converted to UTC;
            // a Local time is converted directly.
            if (time.Kind == DateTimeKind.Unspecified)
            {
                var localTime = DateTime.SpecifyKind(time, DateTimeKind.Local);
                return localTime.ToUniversalTime();
            }

            return time.ToUniversalTime();
        }

        /// <summary>
        /// Converts nullable DateTime?, normalizing blank times to null.
        /// </summary>
        private static DateTime? NormalizeTime(DateTime? time)
        {
            // A missing value stays null; a present one goes through the same blank checks and UTC
            // conversion.
            if (time == null)
                return null;

            return NormalizeTime(time.Value);
        }
    }
}
