/*
 * Builds the kitchen display models (KitchenOrder with items and modifiers) from a kitchen order,
 * preferring the matching base IOrder found in the caller's list or through
 * PluginContext.Operations. When no base order is found, it builds the model from the kitchen
 * order's own data, but only if AppSettings allows showing orders from all terminal groups. Each
 * item gets a display status derived from its processing status, and the screen's
 * MainItemPredicates for the item's kitchen then set its bump target, read-only and final-state
 * flags. Modifiers are built per item and marked separate when their kitchen differs from the
 * parent's. The order status is aggregated from item and modifier statuses, or, when the screen
 * has order status predicates, recalculated through IStatusMappingService. Role display settings
 * from ISettingsService decide whether modifier amounts show per portion or as order totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.WebKDS.Helpers;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Settings;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Extensions;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Instance state is limited to the four injected services. Per-order data, such as the
    /// templated-modifier cache, is created inside each call, so nothing built for one order
    /// carries over to the next.
    /// </summary>
    public class OrderFactory : IOrderFactory
    {
        /// <summary>
        /// Read only in CreateKitchenOrder, through a null-conditional check. If the settings
        /// object is null, kitchen orders without a base IOrder are dropped (null is returned)
        /// instead of being built from remote data.
        /// </summary>
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Supplies the currency settings passed into item creation and the
        /// DisplayRelativeNumberOfModifiers flag used when modifier amount strings are built.
        /// </summary>
        private readonly IRestaurantCacheService _restaurantCache;
        /// <summary>
        /// Source of cached settings whose Roles dictionary, keyed by the screen's RoleGuid, yields
        /// the display options for modifier amounts.
        /// </summary>
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// Used only in the independent order-status mode: it maps processing statuses to display
        /// statuses and matches order status predicates.
        /// </summary>
        private readonly IStatusMappingService _statusMapper;

        /// <summary>
        /// Mapping статусов KDSOrderKitchenStatus -> HumanKitchenStatusName (для text KDS).
        /// </summary>
        private static readonly Dictionary<KDSOrderKitchenStatus, string> KitchenStatusNames = new Dictionary<KDSOrderKitchenStatus, string>
        {
            { KDSOrderKitchenStatus.Unknown, "Неизвестно" },
            { KDSOrderKitchenStatus.Cancelled, "Отменен" },
            { KDSOrderKitchenStatus.New, "Новый" },
            { KDSOrderKitchenStatus.ReadyToCook, "Пора готовить" },
            { KDSOrderKitchenStatus.Processing, "Готовится" },
            { KDSOrderKitchenStatus.Processed, "Приготовлен" },
            { KDSOrderKitchenStatus.Packed, "Собран" },
            { KDSOrderKitchenStatus.Served, "Подан" }
        };

        public OrderFactory(
            AppSettings appSettings,
            IRestaurantCacheService restaurantCache,
            IStatusMappingService statusMapper,
            ISettingsService settingsService)
        {
            // appSettings is the only dependency allowed to be null. The other three throw
            // ArgumentNullException at construction, so later code dereferences them without
            // checks.
            _appSettings = appSettings;
            _restaurantCache = restaurantCache ?? throw new ArgumentNullException(nameof(restaurantCache));
            _statusMapper = statusMapper ?? throw new ArgumentNullException(nameof(statusMapper));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        /// <summary>
        /// Создаёт KDS-представление кухонного заказа по данным как из локального (Kitchen API),
        /// так и из удалённого сервера (CloudApi). Работает даже когда IOrder недоступен в локальной БД.
        /// </summary>
        public KitchenOrder CreateKitchenOrder(
            IKitchenOrder kitchenOrder,
            IReadOnlyList<IOrder> orders,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled,
            KitchenOrder cachedOrder = null)
        {
            // A null kitchen order is logged and yields null, so callers must accept a null result
            // as well as a built order.
            if (kitchenOrder == null)
            {
                PluginContext.Log.Warn("Make order failed. Kitchen order is null");
                return null;
            }

            // Пытаемся найти IOrder: сначала в локальном клиентском кэше, затем в PluginContext.Operations
            var order = kitchenOrder.BaseOrderId != Guid.Empty
                ? orders?.FirstOrDefault(x => x.Id == kitchenOrder.BaseOrderId)
                   ?? PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId)
                : null;

            // Если IOrder не найден — работаем по данным из удалённого IKitchenOrder (CloudApi)
            if (order == null)
            {
                // Reached when BaseOrderId is empty or neither the passed list nor
                // PluginContext.Operations knows the id. The remote build happens only when the
                // flag is exactly true; a null AppSettings or a false flag returns null, and the
                // order is not shown.
                return _appSettings?.ShowKitchenOrdersFromAllTerminalGroups == true
                    ? CreateKitchenOrderFromRemote(kitchenOrder, screen, packedStatusOnCookingEnabled)
                    : null;
            }

            // Items are built inside the initializer because the status calculation below reads
            // resultOrder.Items. TableNumber comes from the first table only, and ClientName from
            // the first guest with a non-blank name. OrderServiceType is the lower-cased enum
            // name, falling back to the lower-cased OrderServiceTypes.Unknown name when the order
            // has no OrderType.
            var resultOrder = new KitchenOrder
            {
                SourceKitchenOrder = kitchenOrder,
                Id = kitchenOrder.Id,
                Number = order.Number,
                Items = CreateKitchenOrderItems(
                    order.Items,
                    _restaurantCache.Currency,
                    order,
                    kitchenOrder,
                    screen,
                    packedStatusOnCookingEnabled),
                TableNumber = order.Tables?.FirstOrDefault()?.Number.ToString(),
                ClientName = order.Guests?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Name))?.Name,
                ClientsCount = order.Guests?.Count ?? 0,
                OrderServiceType = (order.OrderType?.OrderServiceType.ToString().ToLower())
                                 ?? OrderServiceTypes.Unknown.ToString().ToLower(),
                ExternalNumber = order.ExternalNumber,
                Waiter = order.Waiter?.Name,
                OrderTypeName = order.OrderType?.Name,
                TabName = order.TabName,
                OrderComment = order.Comment,
                OriginName = order.OriginName,
                IsReadOnly = false
            };

            // Order of steps matters. The aggregated status needs the finished Items, and the
            // display name needs the status. Write-off uses the previous snapshot (cachedOrder) to
            // tell items removed earlier from items removed by the cancellation.
            resultOrder.KitchenStatus = CalculateOrderKitchenStatus(order, resultOrder);
            resultOrder.KitchenStatusName = GetKitchenStatusDisplayName(resultOrder.KitchenStatus);
            resultOrder.WithWriteOff = CalculateOrderWithWriteOff(order, cachedOrder);
            // IsPaid is nullable: null means the sums could not be read, which is not the same as
            // unpaid.
            resultOrder.IsPaid = CalculateIsPaid(order);

            // For delivery orders, a non-blank delivery client name replaces the guest name chosen
            // in the initializer.
            if (order is IDeliveryOrder deliveryOrder && !string.IsNullOrWhiteSpace(deliveryOrder.ClientName))
            {
                resultOrder.ClientName = deliveryOrder.ClientName;
            }

            return resultOrder;
        }

        /// <summary>
        /// Определяет WithWriteOff для заказа.
        /// Логика: если заказ целиком отменён (статус = Deleted), WithWriteOff = true
        /// только в том случае, когда ВСЕ позиции, удалённые В РАМКАХ полной отмены заказа
        /// (т.е. не удалённые по отдельности ранее), были удалены со списанием.
        /// </summary>
        private bool CalculateOrderWithWriteOff(IOrder order, KitchenOrder cachedOrder)
        {
            // Only a fully deleted order can carry an order-level write-off flag. Deleting single
            // items in a live order never sets it here.
            if (order.Status != OrderStatus.Deleted)
                return false;

            // A deleted order whose root items have no Deleted flag reports no write-off.
            var deletedItems = order.Items.Where(i => i.Deleted).ToList();
            if (!deletedItems.Any())
                return false;

            // Если нет кэшированного состояния, проверяем списание по всем удалённым позициям
            if (cachedOrder?.Items == null)
            {
                // A missing DeletionMethod, RemovalType or WriteoffType counts as
                // WriteoffType.None. The list is known to be non-empty here, so All cannot pass
                // vacuously.
                var withWriteOff = deletedItems.All(i =>
                    (i.DeletionMethod?.RemovalType?.WriteoffType ?? WriteoffType.None) != WriteoffType.None);

                PluginContext.Log.Info($"[WithWriteOff] Order #{order.Number}: status=Deleted, no cache, " +
                    $"deletedItems={deletedItems.Count}, withWriteOff={withWriteOff} (fallback)");
                return withWriteOff;
            }

            // Снимок уже отменённого заказа: признак списания был вычислен при самой отмене
            if (cachedOrder.KitchenStatus == KDSOrderKitchenStatus.Cancelled)
                return cachedOrder.WithWriteOff == true;

            // Собираем GUID'ы позиций, которые были удалены ДО полной отмены заказа
            var previouslyDeletedItemGuids = new HashSet<string>(
                cachedOrder.Items
                    .Where(i => i.Deleted)
                    .Select(i => i.ItemGuid)
                    .Where(g => g != null));

            // Matching works because local items are built with the order item id, formatted as a
            // string, as their ItemGuid. For example, if the deleted items are A, B and C and the
            // cache already shows A as deleted, only B and C count. The result is true only if
            // both B and C were removed with a write-off type.
            var newlyDeletedItems = deletedItems
                .Where(i => !previouslyDeletedItemGuids.Contains(i.Id.ToString()))
                .ToList();

            // Every deleted item was already deleted in the cached snapshot, so this cancellation
            // removed nothing new and no write-off is attributed to it.
            if (!newlyDeletedItems.Any())
            {
                // Все удалённые позиции уже были помечены как deleted ранее - отмены нет
                PluginContext.Log.Info($"[WithWriteOff] Order #{order.Number}: status=Deleted, " +
                    $"all {deletedItems.Count} items were previously deleted individually, withWriteOff=false");
                return false;
            }

            // WithWriteOff = true, если ВСЕ НОВЫЕ удалённые позиции были списаны
            bool result = newlyDeletedItems.All(i =>
                (i.DeletionMethod?.RemovalType?.WriteoffType ?? WriteoffType.None) != WriteoffType.None);

            // Logs the totals so the decision can be traced, for example totalDeleted=3,
            // previouslyDeleted=1, newlyDeleted=2.
            PluginContext.Log.Info($"[WithWriteOff] Order #{order.Number}: status=Deleted, " +
                $"totalDeleted={deletedItems.Count}, previouslyDeleted={previouslyDeletedItemGuids.Count}, " +
                $"newlyDeleted={newlyDeletedItems.Count}, withWriteOff={result}");

            return result;
        }

        /// <summary>
        /// Определяет, оплачен ли заказ: сумма обработанных платежей >= сумма заказа.
        /// </summary>
        private static bool? CalculateIsPaid(IOrder order)
        {
            // Without an order there is no payment data, so the state is reported as unknown
            // (null).
            if (order == null)
                return null;

            try
            {
                // A one-cent tolerance absorbs rounding. With ResultSum 100.00, payments of 99.99
                // count as paid (99.99 >= 99.99), while 99.98 do not. Any exception while reading
                // the sums is logged and turned into null.
                return order.ProcessedPaymentsSum >= order.ResultSum - 0.01m;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"[IsPaid] Failed to calculate for order #{order.Number}: {ex.Message}");
                return null;
            }
        }


        /// <summary>
        /// Создаёт KDS-заказ полностью из данных IKitchenOrder (CloudApi), без IOrder из локальной БД.
        /// </summary>
        private KitchenOrder CreateKitchenOrderFromRemote(
            IKitchenOrder kitchenOrder,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            // Guard for direct calls; CreateKitchenOrder has already rejected null.
            if (kitchenOrder == null)
                return null;

            // Only data carried by the kitchen order itself is used: the number, a single Table,
            // the waiter and the order type. Guest, client and comment fields have no source here
            // and are set to empty defaults.
            var result = new KitchenOrder
            {
                SourceKitchenOrder = kitchenOrder,
                Id = kitchenOrder.Id,
                Number = kitchenOrder.Number,
                Items = CreateKitchenOrderItemsFromRemote(kitchenOrder, screen, packedStatusOnCookingEnabled),
                TableNumber = kitchenOrder.Table?.Number.ToString(),
                Waiter = kitchenOrder.Waiter?.Name,
                OrderServiceType = (kitchenOrder.OrderType?.OrderServiceType.ToString().ToLower())
                                 ?? OrderServiceTypes.Unknown.ToString().ToLower(),
                ExternalNumber = kitchenOrder.ExternalNumber,
                OrderTypeName = kitchenOrder.OrderType?.Name,
                TabName = kitchenOrder.TabName,
                OriginName = kitchenOrder.OriginName,
                IsReadOnly = false,
                // Дополнительные поля из IOrder недоступны без полного объекта — ставим дефолты
                ClientName = null,
                ClientsCount = 0,
                OrderComment = null
            };

            // With no base order, the status is aggregated purely from item and modifier statuses.
            // Write-off is always false, and IsPaid stays null because payment data is
            // unavailable.
            result.KitchenStatus = CalculateOrderKitchenStatusFromItems(result);
            result.KitchenStatusName = GetKitchenStatusDisplayName(result.KitchenStatus);
            result.WithWriteOff = false;
            result.IsPaid = null;

            return result;
        }

        /// <summary>
        /// Создаёт массив KitchenOrderItem из IKitchenOrder (CloudApi), без IOrder.
        /// </summary>
        private KitchenOrderItem[] CreateKitchenOrderItemsFromRemote(
            IKitchenOrder kitchenOrder,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            // A missing item list gives an empty array, which the status aggregation turns into
            // New.
            if (kitchenOrder?.Items == null)
                return Array.Empty<KitchenOrderItem>();

            var result = new List<KitchenOrderItem>();

            // Cooking items that are neither product nor compound items are skipped and do not
            // appear on the display.
            foreach (var cookingItem in kitchenOrder.Items)
            {
                if (cookingItem is IKitchenOrderProductItem productItem)
                {
                    var item = CreateProductKitchenOrderItemFromRemote(productItem, screen, packedStatusOnCookingEnabled);
                    if (item != null)
                    {
                        // The product's own amount and kitchen are passed so that modifiers can
                        // show per-portion amounts and be marked separate when they cook in a
                        // different kitchen.
                        var modifiers = CreateModifierKitchenOrderItemsFromRemote(
                            productItem.Modifiers,
                            productItem.ZeroAmountModifiersData,
                            productItem.Amount,
                            productItem.Kitchen?.Id,
                            screen,
                            packedStatusOnCookingEnabled);
                        item.Modifiers.AddRange(modifiers);
                        // Set after the modifiers are attached. An item counts as separate as soon
                        // as any one of its modifiers is separate.
                        item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                        result.Add(item);
                    }
                }
                else if (cookingItem is IKitchenOrderCompoundItem compoundItem)
                {
                    var item = CreateCompoundKitchenOrderItemFromRemote(compoundItem, screen, packedStatusOnCookingEnabled);
                    if (item != null)
                    {
                        // A missing primary component gives 0. Because the per-portion division
                        // needs a parent amount above 1, such modifiers keep their raw amounts.
                        var parentAmount = compoundItem.PrimaryComponent?.Amount ?? 0m;
                        // Modifiers are merged in a fixed order: common, then primary component,
                        // then secondary component. Zero-amount data is merged the same way. A
                        // missing collection at any level contributes nothing instead of failing.
                        var modifiers = CreateModifierKitchenOrderItemsFromRemote(
                            (compoundItem.CommonModifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>())
                                .Concat(compoundItem.PrimaryComponent?.Modifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>())
                                .Concat(compoundItem.SecondaryComponent?.Modifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>())
                                .ToList(),
                            (compoundItem.ZeroAmountCommonModifiersData ?? Enumerable.Empty<IKitchenOrderZeroAmountModifierData>())
                                .Concat(compoundItem.PrimaryComponent?.ZeroAmountModifiersData ?? Enumerable.Empty<IKitchenOrderZeroAmountModifierData>())
                                .Concat(compoundItem.SecondaryComponent?.ZeroAmountModifiersData ?? Enumerable.Empty<IKitchenOrderZeroAmountModifierData>())
                                .ToList(),
                            parentAmount,
                            compoundItem.Kitchen?.Id,
                            screen,
                            packedStatusOnCookingEnabled);
                        item.Modifiers.AddRange(modifiers);
                        item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                        result.Add(item);
                    }
                }
            }

            return result.ToArray();
        }

        private KitchenOrderItem CreateProductKitchenOrderItemFromRemote(
            IKitchenOrderProductItem productItem,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            if (productItem == null)
                return null;

            // The kitchen name wins over the plain name unless it is blank. The same rule applies
            // to the size.
            var rawName = string.IsNullOrWhiteSpace(productItem.Product?.KitchenName)
                ? productItem.Product?.Name
                : productItem.Product?.KitchenName;
            var sizeName = string.IsNullOrWhiteSpace(productItem.Size?.KitchenName)
                ? productItem.Size?.Name
                : productItem.Size?.KitchenName;

            // A missing product (or name) shows as "Unknown" instead of failing the whole order.
            var name = rawName?.Trim() ?? "Unknown";
            var status = CalculateKitchenItemStatusFromRemote(productItem, packedStatusOnCookingEnabled);

            // The fourth argument (BaseOrderItemId as a string) becomes the item's ItemGuid. The
            // amount is formatted through FormatItemAmount, which yields null for negative
            // amounts. The comment is copied only when it exists and is not marked deleted.
            var resultItem = new KitchenOrderItem(
                productItem.Id,
                name,
                status,
                productItem.BaseOrderItemId.ToString(),
                FormatItemAmount(productItem.Amount),
                sizeName,
                isSeparate: false)
            {
                SourceCookingItem = productItem,
                KitchenName = productItem.Kitchen?.Name,
                KitchenId = productItem.Kitchen?.Id,
                Comment = productItem.Comment?.Deleted == false ? productItem.Comment.Comment : null,
                Deleted = productItem.Deleted,
                WithWriteOff = false, // N/A without IOrder; remote items don't have DeletionMethod info
                ServeTime = productItem.ServeTime,
                CookingTime = productItem.CookingTime,
                EstimatedCookingBeginTime = productItem.EstimatedCookingBeginTime,
                ProcessingCompleteTime = productItem.ProcessingCompleteTime,
                IsCookingStarted = productItem.IsCookingStarted,
                Course = MapCourse(productItem.Course, name)
            };

            // Predicates are applied after every field is set, because the read-only override
            // depends on Deleted.
            ApplyScreenPredicatesToItem(resultItem, productItem, screen, packedStatusOnCookingEnabled);
            return resultItem;
        }

        private KitchenOrderItem CreateCompoundKitchenOrderItemFromRemote(
            IKitchenOrderCompoundItem compoundItem,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            if (compoundItem == null)
                return null;

            // The name and amount come from the primary component. The condition is written
            // inversely to the product case but picks the same way: kitchen name unless blank.
            var rawName = !string.IsNullOrWhiteSpace(compoundItem.PrimaryComponent?.Product?.KitchenName)
                ? compoundItem.PrimaryComponent?.Product?.KitchenName
                : compoundItem.PrimaryComponent?.Product?.Name;
            var sizeName = string.IsNullOrWhiteSpace(compoundItem.Size?.KitchenName)
                ? compoundItem.Size?.Name
                : compoundItem.Size?.KitchenName;

            var name = rawName?.Trim() ?? "Unknown";
            var status = CalculateKitchenItemStatusFromRemote(compoundItem, packedStatusOnCookingEnabled);

            // Same shape as the product item. The displayed amount is the primary component's
            // amount, 0 when that component is missing.
            var resultItem = new KitchenOrderItem(
                compoundItem.Id,
                name,
                status,
                compoundItem.BaseOrderItemId.ToString(),
                FormatItemAmount(compoundItem.PrimaryComponent?.Amount ?? 0m),
                sizeName,
                isSeparate: false)
            {
                SourceCookingItem = compoundItem,
                KitchenName = compoundItem.Kitchen?.Name,
                KitchenId = compoundItem.Kitchen?.Id,
                Comment = compoundItem.Comment?.Deleted == false ? compoundItem.Comment.Comment : null,
                Deleted = compoundItem.Deleted,
                WithWriteOff = false, // N/A without IOrder; remote items don't have DeletionMethod info
                ServeTime = compoundItem.ServeTime,
                CookingTime = compoundItem.CookingTime,
                EstimatedCookingBeginTime = compoundItem.EstimatedCookingBeginTime,
                ProcessingCompleteTime = compoundItem.ProcessingCompleteTime,
                IsCookingStarted = compoundItem.IsCookingStarted,
                Course = MapCourse(compoundItem.Course, name)
            };

            // Shares the predicate logic with product items because both implement
            // IKitchenOrderCookingItem.
            ApplyScreenPredicatesToItem(resultItem, compoundItem, screen, packedStatusOnCookingEnabled);
            return resultItem;
        }

        /// <summary>
        /// Применяет MainItemPredicates из скрина к позиции KDS.
        /// Определяет, является ли позиция readonly и возможность перехода в другой статус.
        /// </summary>
        private void ApplyScreenPredicatesToItem(KitchenOrderItem orderItem, IKitchenOrderCookingItem kitchenItem, KdsScreenDto screen, bool packedStatusOnCookingEnabled)
        {
            // A null cooking item leaves every flag at its default.
            if (kitchenItem == null) return;

            // Only predicates for the item's own production place count. If there are none, the
            // item keeps its default flags, including a non-readonly state.
            var predicates = screen?.MainItemPredicates?.Where(x => x.ProductionPlace == kitchenItem.Kitchen?.Id).ToList();
            if (predicates?.Any() != true) return;
            
            var status = kitchenItem.ProcessingStatus;
            // The processing status is turned into an int by an extension, taking into account
            // whether an estimated begin time exists. It is then compared with the predicate's
            // ShowStatus cast to int.
            var KDSOrderKitchenStatus = status.MapToWebKitchenStatusInt(kitchenItem.EstimatedCookingBeginTime.HasValue);

            // When several predicates share a ShowStatus for this kitchen, the first one in list
            // order decides.
            var predicate = predicates.FirstOrDefault(x => (int)x.ShowStatus == KDSOrderKitchenStatus);

            if (predicate != null)
            {
                // The predicate's bump target is mapped to a processing status and then back to a
                // display status, using the same packed-status switch as the item's own status. A
                // null target leaves both bump fields null.
                orderItem.BumpToProcessingStatus = predicate.BumpToStatus == null
                    ? (KitchenOrderItemProcessingStatus?)null
                    : predicate.BumpToStatus.Value.MapToProcessingStatus();
                orderItem.BumpToKdsStatus = predicate.BumpToStatus == null
                    ? (KDSItemKitchenStatus?)null
                    : MapKitchenStatusToKds(orderItem.BumpToProcessingStatus.Value, packedStatusOnCookingEnabled);
                orderItem.IsReadOnly = predicate.BumpToStatus == null;
                // The item is final when no predicate for the same kitchen shows the bump target.
                // For example, with predicates A to B and B to C, an item in A is not final
                // because B has a predicate, while an item in B is final if C has none.
                orderItem.IsFinalState = !predicates.Any(x =>
                    x.ProductionPlace == kitchenItem.Kitchen?.Id &&
                    x.ShowStatus == predicate.BumpToStatus);
            }
            else
            {
                // The current status has no predicate on this screen, so the item cannot be bumped
                // from here.
                orderItem.IsReadOnly = true;
            }

            // Deleted items are always left non-readonly, overriding whatever the predicates
            // decided.
            if (orderItem.Deleted)
            {
                orderItem.IsReadOnly = false;
            }
        }

        private KitchenOrderModifier[] CreateModifierKitchenOrderItemsFromRemote(
            IReadOnlyList<IKitchenOrderModifierItem> modifiers,
            IReadOnlyList<IKitchenOrderZeroAmountModifierData> zeroAmountData,
            decimal parentAmount,
            Guid? parentKitchenId,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            // Placeholders for zero-amount modifiers are added first, so they precede the real
            // modifiers in the returned array.
            var result = new List<KitchenOrderModifier>();

            // Each zero-amount entry with a product becomes a modifier with an empty id, Unknown
            // status, empty ItemGuid and amount, and isDeleted set to true.
            if (zeroAmountData != null)
            {
                foreach (var zeroItem in zeroAmountData)
                {
                    if (zeroItem?.Product == null)
                        continue;

                    var zeroName = string.IsNullOrWhiteSpace(zeroItem.Product.KitchenName)
                        ? zeroItem.Product.Name?.Trim()
                        : zeroItem.Product.KitchenName.Trim();

                    result.Add(new KitchenOrderModifier(
                        Guid.Empty,
                        zeroName ?? "Unknown",
                        KDSItemKitchenStatus.Unknown,
                        string.Empty,
                        string.Empty,
                        null,
                        isDeleted: true));
                }
            }

            if (modifiers != null)
            {
                foreach (var mod in modifiers)
                {
                    // Entries without a product are skipped, because the name cannot be built.
                    if (mod?.Product == null)
                        continue;

                    var modName = string.IsNullOrWhiteSpace(mod.Product.KitchenName)
                        ? mod.Product.Name?.Trim()
                        : mod.Product.KitchenName.Trim();

                    // Dependent amounts are either divided per portion or shown as the order
                    // total, depending on the role's auto-multiply setting.
                    var modAmount = GetRemoteModifierAmountDisplayString(
                        mod.Amount,
                        parentAmount,
                        mod.AmountIndependentOfParentAmount,
                        screen);

                    // The status follows the same Idle rules as for items, with deletion mapped to
                    // Cancelled.
                    var modStatus = CalculateKitchenModifierStatusFromRemote(mod, packedStatusOnCookingEnabled);

                    // The modifier's own id serves both as its identifier and as its ItemGuid.
                    var modItem = new KitchenOrderModifier(
                        mod.Id,
                        modName ?? "Unknown",
                        modStatus,
                        mod.Id.ToString(),
                        modAmount,
                        null,
                        isDeleted: false)
                    {
                        Deleted = mod.Deleted,
                        WithWriteOff = false, // N/A without IOrder; remote items don't have DeletionMethod info
                        KitchenName = mod.Kitchen?.Name,
                        KitchenId = mod.Kitchen?.Id,
                        SourceModifierItem = mod,
                        ServeTime = mod.ServeTime,
                        CookingTime = mod.CookingTime,
                        EstimatedCookingBeginTime = mod.EstimatedCookingBeginTime,
                        ProcessingCompleteTime = mod.ProcessingCompleteTime
                    };

                    var modKitchenId = mod.Kitchen?.Id;
                    // A modifier is separate if it is flagged so itself, or if both kitchens are
                    // known and differ. When either kitchen id is missing, only the modifier's own
                    // flag counts.
                    var modIsSeparateResult = mod.IsSeparate ||
                        (parentKitchenId.HasValue && modKitchenId.HasValue && parentKitchenId.Value != modKitchenId.Value);
                    modItem.IsSeparate = modIsSeparateResult;

                    // Per-predicate readonly логика для separate модификаторов
                    if (modIsSeparateResult && screen != null && mod.Kitchen != null)
                    {
                        // Mirrors the item predicate logic for separate modifiers, using the
                        // modifier's kitchen and status. Bump target fields are not set for
                        // modifiers here.
                        var predicates = screen.MainItemPredicates?
                            .Where(x => x.ProductionPlace == mod.Kitchen.Id).ToList();
                        if (predicates?.Any() == true)
                        {
                            var prodStatus = mod.ProcessingStatus;
                            var modKdsStatus = prodStatus.MapToWebKitchenStatusInt(
                                mod.EstimatedCookingBeginTime.HasValue);
                            var matchingPred = predicates.FirstOrDefault(x => (int)x.ShowStatus == modKdsStatus);
                            if (matchingPred != null)
                            {
                                modItem.IsReadOnly = matchingPred.BumpToStatus == null;
                                modItem.IsFinalState = !predicates.Any(x =>
                                    x.ProductionPlace == mod.Kitchen.Id &&
                                    x.ShowStatus == matchingPred.BumpToStatus);
                            }
                            else
                            {
                                modItem.IsReadOnly = true;
                            }
                            // Deleted separate modifiers are always left non-readonly, even when
                            // no predicate matched.
                            if (mod.Deleted) modItem.IsReadOnly = false;
                        }
                    }

                    result.Add(modItem);
                }
            }

            return result.ToArray();
        }

        private static KDSItemKitchenStatus CalculateKitchenItemStatusFromRemote(
            IKitchenOrderCookingItem kitchenItem,
            bool packedStatusOnCookingEnabled)
        {
            // Unlike the local path, there is no base order, so only the item's own Deleted flag
            // can make it Cancelled.
            if (kitchenItem == null)
                return KDSItemKitchenStatus.Unknown;

            if (kitchenItem.Deleted)
                return KDSItemKitchenStatus.Cancelled;

            // Idle is resolved here by the estimated begin time: with one it is ReadyToCook,
            // without one it is Waiting. MapKitchenStatusToKds therefore only sees non-Idle
            // statuses from this method.
            if (kitchenItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle
                && kitchenItem.EstimatedCookingBeginTime.HasValue)
                return KDSItemKitchenStatus.ReadyToCook;

            if (kitchenItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle
                && !kitchenItem.EstimatedCookingBeginTime.HasValue)
                return KDSItemKitchenStatus.Waiting;

            return MapKitchenStatusToKds(kitchenItem.ProcessingStatus, packedStatusOnCookingEnabled);
        }

        private static KDSItemKitchenStatus CalculateKitchenModifierStatusFromRemote(
            IKitchenOrderModifierItem modifierItem,
            bool packedStatusOnCookingEnabled)
        {
            // Same rules as for cooking items: null gives Unknown, deleted gives Cancelled, Idle
            // splits on the estimated begin time, and everything else goes through the shared
            // mapping.
            if (modifierItem == null)
                return KDSItemKitchenStatus.Unknown;

            if (modifierItem.Deleted)
                return KDSItemKitchenStatus.Cancelled;

            var status = modifierItem.ProcessingStatus;
            if (status == KitchenOrderItemProcessingStatus.Idle)
            {
                return modifierItem.EstimatedCookingBeginTime.HasValue
                    ? KDSItemKitchenStatus.ReadyToCook
                    : KDSItemKitchenStatus.Waiting;
            }

            return MapKitchenStatusToKds(status, packedStatusOnCookingEnabled);
        }

        /// <summary>
        /// Вычисляет статус заказа на основе статусов его позиций и модификаторов (без IOrder).
        /// </summary>
        private static KDSOrderKitchenStatus CalculateOrderKitchenStatusFromItems(KitchenOrder resultOrder)
        {
            // No item array at all is treated as a new order.
            if (resultOrder?.Items == null)
                return KDSOrderKitchenStatus.New;

            // Deleted items are left out of the aggregation. If nothing else remains, the order is
            // Cancelled when at least one deleted item exists, and New for an empty array.
            var allItems = resultOrder.Items.Where(item => item != null && !item.Deleted).ToList();

            if (!allItems.Any())
            {
                return resultOrder.Items.Any(item => item != null && item.Deleted)
                    ? KDSOrderKitchenStatus.Cancelled
                    : KDSOrderKitchenStatus.New;
            }

            // Collect top-level non-separate items
            var itemStatuses = allItems
                .Where(item => !item.IsSeparate || item.UnfilteredSeparateModifiers == null)
                .Select(item => item.KitchenStatus)
                .ToList();

            // Collect non-deleted modifiers from all items
            var modifierStatuses = allItems
                .SelectMany(item => item.Modifiers.Where(m => m != null && !m.Deleted))
                .Select(m => m.KitchenStatus)
                .ToList();

            // Item and modifier statuses are pooled, so a single lagging modifier holds back the
            // whole order.
            var allStatuses = new List<KDSItemKitchenStatus>(itemStatuses);
            allStatuses.AddRange(modifierStatuses);

            // Aggregation: if all statuses reached a terminal "done" state
            if (allStatuses.All(status => status == KDSItemKitchenStatus.Served))
                return KDSOrderKitchenStatus.Served;

            // The rules are checked from most to least advanced. For example, [Served, Packed]
            // gives Packed; [Processed, Packed] gives Processed; [Processed, ReadyToCook] skips
            // both "done" rules and finds no processing status, so it gives ReadyToCook.
            if (allStatuses.Any(status => status == KDSItemKitchenStatus.Packed)
                && allStatuses.All(status => status == KDSItemKitchenStatus.Packed || status == KDSItemKitchenStatus.Served))
                return KDSOrderKitchenStatus.Packed;

            if (allStatuses.Any(status => status == KDSItemKitchenStatus.Processed)
                && allStatuses.All(status => status == KDSItemKitchenStatus.Processed
                    || status == KDSItemKitchenStatus.Packed
                    || status == KDSItemKitchenStatus.Served))
                return KDSOrderKitchenStatus.Processed;

            // Any item or modifier in one of the four processing stages makes the whole order
            // Processing, whatever the others show. For example, [Processing4, Served] gives
            // Processing.
            if (allStatuses.Any(status =>
                status == KDSItemKitchenStatus.Processing1
                || status == KDSItemKitchenStatus.Processing2
                || status == KDSItemKitchenStatus.Processing3
                || status == KDSItemKitchenStatus.Processing4))
                return KDSOrderKitchenStatus.Processing;

            if (allStatuses.Any(status => status == KDSItemKitchenStatus.ReadyToCook))
                return KDSOrderKitchenStatus.ReadyToCook;

            // Waiting maps to the order status New. [Processed, Waiting] lands here because the
            // Processed rule needs every status to be at least Processed.
            if (allStatuses.Any(status => status == KDSItemKitchenStatus.Waiting))
                return KDSOrderKitchenStatus.New;

            // Cancelled is chosen only when every pooled status is Cancelled.
            if (allStatuses.All(status => status == KDSItemKitchenStatus.Cancelled))
                return KDSOrderKitchenStatus.Cancelled;

            // Any mix not covered above is logged with per-status counts, for example "Served=1,
            // Unknown=2", and yields Unknown.
            var statusCounts = string.Join(", ",
                allStatuses.GroupBy(s => s).Select(g => $"{g.Key}={g.Count()}"));
            PluginContext.Log.Error($"Unable to determine kitchen order status. Order ID: {resultOrder?.Id}, Items count: {allItems.Count}, Statuses: [{statusCounts}]");
            return KDSOrderKitchenStatus.Unknown;
        }

        /// <summary>
        /// Refreshes an already built order's status and read-only flags, for example after item
        /// flags have changed. The screen picks the mode, and a base order, if given, lets its
        /// Deleted status win.
        /// </summary>
        public void RecalculateOrderStatus(KitchenOrder order, KdsScreenDto screen = null, IOrder baseOrder = null)
        {
            // Orders without a source kitchen order are left exactly as they are.
            if (order?.SourceKitchenOrder == null)
            {
                return;
            }

            // === INDEPENDENT ORDER STATUS MODE ===
            if (screen?.HasOrderStatusPredicates == true)
            {
                // When the screen defines order status predicates, the status comes from the
                // kitchen order itself, and the item-based aggregation below is skipped.
                RecalculateOrderStatusIndependent(order, screen);
                return;
            }

            // With a base order, a deleted IOrder forces Cancelled. Without one, the status comes
            // from item and modifier statuses only.
            order.KitchenStatus = baseOrder == null
                ? CalculateOrderKitchenStatusFromItems(order)
                : CalculateOrderKitchenStatus(baseOrder, order);
            order.KitchenStatusName = GetKitchenStatusDisplayName(order.KitchenStatus);
            // IsFinalState is only meaningful in the independent mode, so it is cleared here.
            order.IsFinalState = null;

            // A cancelled order is left editable and returns before any item flags are
            // recalculated.
            if (order.KitchenStatus == KDSOrderKitchenStatus.Cancelled)
            {
                order.IsReadOnly = false;
                return;
            }

            // The distinct kitchens this screen has predicates for. The list is null when there is
            // no screen, which switches the dish check below to its stricter rule.
            var screenCookingPlaces = screen?.MainItemPredicates?.Select(p => p.ProductionPlace).Distinct().ToList();

            // Пересчитаем IsReadOnly для дочерних элементов причастных к разным кухням
            UpdateDishReadOnlyForSeparateModifiers(order, screenCookingPlaces);

            // Runs after the dish flags are updated, because it reads them. For example, a
            // non-separate dish with IsReadOnly makes the order readonly, and so does a separate
            // modifier with IsReadOnly. A readonly separate dish alone does not.
            order.IsReadOnly = order.Items?.Any(item =>
            {
                if (item == null) return false;
                // Блюдо без отдельной кухни, недоступное для перехода, делает заказ readonly
                if (!item.IsSeparate && item.IsReadOnly)
                {
                    return true;
                }

                // Иначе заказ readonly, если есть readonly separate-модификатор
                return item.Modifiers?.Any(m => m != null && m.IsSeparate && m.IsReadOnly) == true;
            }) == true;
        }

        /// <summary>
        /// Пересчитывает KitchenStatus заказа по статусу кухонного заказа (или присвоенному виртуальному статусу)
        /// и предикатам статусов заказа экрана.
        /// </summary>
        private void RecalculateOrderStatusIndependent(KitchenOrder order, KdsScreenDto screen)
        {
            // The source kitchen order is known to be non-null, because RecalculateOrderStatus
            // checked it before calling.
            var kitchenOrder = order.SourceKitchenOrder;

            // Проверяем отмену заказа НЕЗАВИСИМО от текущего кэшированного статуса, чтобы отмена обрабатывалась всегда
            if (IsOrderCancelled(kitchenOrder, order))
            {
                // Cancelled orders are editable and final at the same time.
                order.KitchenStatus = KDSOrderKitchenStatus.Cancelled;
                order.KitchenStatusName = GetKitchenStatusDisplayName(order.KitchenStatus);
                order.IsReadOnly = false;
                order.IsFinalState = true;
                return;
            }

            // Получаем текущий статус
            var currentStatus = order.VirtualOrderStatus
                ?? kitchenOrder.ProcessingStatus;

            // A virtual status assigned to the order takes precedence over the kitchen order's own
            // processing status, both for the displayed status and for predicate matching.
            order.KitchenStatus = _statusMapper.MapToKDSOrderKitchenStatus(currentStatus);
            order.KitchenStatusName = GetKitchenStatusDisplayName(order.KitchenStatus);

            // Находим предикат статуса заказа, соответствующий текущему статусу
            var orderPredicate = screen.OrderStatusPredicates?.FirstOrDefault(p =>
                _statusMapper.MatchesOrderProcessingStatus(p.ShowStatus, currentStatus));

            // CanBump = есть предикат с BumpToStatus != null
            order.IsReadOnly = orderPredicate?.BumpToStatus == null;

            // Computed fields: IsFinalState
            if (orderPredicate?.BumpToStatus != null)
            {
                // OrderStatusPredicate matched
                var nextStatus = _statusMapper.MapToKitchenOrderProcessingStatus(orderPredicate.BumpToStatus.Value);
                // The order is not final if some predicate shows the status it would be bumped to.
                // If no predicate exists for that next status, the bump ends the flow.
                var hasNextPredicate = screen.OrderStatusPredicates?.Any(p =>
                    _statusMapper.MatchesOrderProcessingStatus(p.ShowStatus, nextStatus)) == true;
                order.IsFinalState = !hasNextPredicate;
            }
            else
            {
                // No matching predicate, or one without a bump target, leaves the order readonly
                // and final.
                order.IsFinalState = true;
            }
        }

        /// <summary>Проверяет, отменён ли заказ (IOrder.Status == Deleted или все позиции удалены).</summary>
        private static bool IsOrderCancelled(IKitchenOrder kitchenOrder, KitchenOrder order)
        {
            // The base order is looked up again through PluginContext.Operations instead of being
            // taken from the caller, so the result reflects the current state of the IOrder.
            var baseOrder = kitchenOrder != null && kitchenOrder.BaseOrderId != Guid.Empty
                ? PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId)
                : null;

            if (baseOrder?.Status == OrderStatus.Deleted)
                return true;

            // An empty item list does not count as cancelled. Every item of a non-empty kitchen
            // order must be deleted.
            if (kitchenOrder?.Items != null && kitchenOrder.Items.Any()
                && kitchenOrder.Items.All(item => item.Deleted))
                return true;

            // Checks the built display items as well, which covers the case where the kitchen
            // order items are unavailable but the display copies show every item deleted.
            return order.Items != null && order.Items.Any()
                && order.Items.All(item => item.Deleted);
        }

        /// <summary>
        /// Пересчитывает IsReadOnly для блюд с отдельной кухней по статусу только самих модификаторов.
        /// </summary>
        private static void UpdateDishReadOnlyForSeparateModifiers(KitchenOrder order, List<Guid> screenCookingPlaces)
        {
            // Mutates item IsReadOnly in place. RecalculateOrderStatus reads these flags
            // immediately afterwards.
            if (order?.Items == null)
                return;
            foreach (var item in order.Items)
            {
                // Only non-separate dishes are checked, and only when a predicate gave them a bump
                // target. Dishes without one keep their flag.
                if (item != null && !item.IsSeparate)
                {
                    var itemBumpStatus = item.BumpToKdsStatus;
                    if (itemBumpStatus.HasValue) // dish has a status to bump to
                    {
                        // Неудалённые separate-модификаторы блюда (нефильтрованные, если они есть).
                        var separateModifiers = (item.UnfilteredSeparateModifiers ?? item.Modifiers)?
                            .Where(m => m?.IsSeparate == true && !m.Deleted)
                            .ToList();

                        // The unfiltered list, when present, is used so that modifiers hidden from
                        // this screen still hold the dish back. Deleted modifiers never block.
                        if (separateModifiers is { Count: > 0 })
                        {
                            if (screenCookingPlaces == null || !screenCookingPlaces.Any())
                            {
                                // Кухни экрана неизвестны — блюдо доступно, только когда все его
                                // separate-модификаторы дошли до статуса, в который переводится блюдо.
                                var allModifiersDone = separateModifiers.All(m => m.KitchenStatus >= itemBumpStatus.Value);
                                item.IsReadOnly = !allModifiersDone;
                            }
                            else
                            {
                                // Делим separate-модификаторы на модификаторы кухонь этого экрана и остальные
                                var screenModifiers = separateModifiers
                                    .Where(m => m.KitchenId.HasValue && screenCookingPlaces.Contains(m.KitchenId.Value))
                                    .ToList();
                                var otherModifiers = separateModifiers
                                    .Where(m => !m.KitchenId.HasValue || !screenCookingPlaces.Contains(m.KitchenId.Value))
                                    .ToList();

                                // Модификаторы в кухнях ЭТОГО экрана: статус >= item.KitchenStatus
                                var screenModifiersSatisfied = screenModifiers.All(m => m.KitchenStatus >= item.KitchenStatus);
                                // Модификаторы в других кухнях: статус >= bumpStatus
                                var otherModifiersSatisfied = otherModifiers.All(m => m.KitchenStatus >= itemBumpStatus.Value);

                                // Блюдо можно редактировать только когда ВСЕ separate-модификаторы завершены
                                item.IsReadOnly = !(otherModifiersSatisfied && screenModifiersSatisfied);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Обратное отображение internal-статуса заказа в человекочитаемое для API (KDSOrderKitchenStatusName).</summary>
        private static string GetKitchenStatusDisplayName(KDSOrderKitchenStatus status)
        {
            // Any status missing from the table falls back to the Unknown display name instead of
            // throwing.
            return KitchenStatusNames.TryGetValue(status, out var name) ? name : KitchenStatusNames[KDSOrderKitchenStatus.Unknown];
        }

        private KitchenOrderItem[] CreateKitchenOrderItems(
            IReadOnlyCollection<IOrderRootItem> orderItems,
            ICurrencySettings currencySettings,
            IOrder order,
            IKitchenOrder kitchenOrder,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            // Unlike the remote path, missing inputs throw here instead of producing an empty
            // result.
            if (orderItems == null)
            {
                throw new ArgumentNullException(nameof(orderItems));
            }

            if (currencySettings == null)
            {
                throw new ArgumentNullException(nameof(currencySettings));
            }

            var result = new List<KitchenOrderItem>();

            // Shared by every item of this order, so the templated modifier parameters of a
            // product are fetched at most once per order build.
            var templatedModifierParamsCache = new Dictionary<Guid, IReadOnlyList<ITemplatedModifierParams>>();
            // Items are grouped by guest. Within each guest group, product items come before
            // compound items, and a blank guest name becomes null on every item of that guest.
            foreach (var orderItemGuest in orderItems.GroupBy(x => x.Guest))
            {
                var guestName = string.IsNullOrWhiteSpace(orderItemGuest.Key?.Name) ? null : orderItemGuest.Key!.Name;

                foreach (var orderItemProduct in orderItemGuest.OfType<IOrderProductItem>())
                {
                    // Order items without a cooking item whose BaseOrderItemId matches are not
                    // shown at all. When several cooking items match, the first one is used.
                    var cookingItem = kitchenOrder?.Items?.FirstOrDefault(x => x.BaseOrderItemId == orderItemProduct.Id);

                    if (cookingItem != null)
                    {
                        var item = CreateProductKitchenOrderItem(order, orderItemProduct, currencySettings, cookingItem, screen, packedStatusOnCookingEnabled);
                        if (item != null)
                        {
                            item.GuestName = guestName;
                            // The cooking item's kitchen is passed as the parent kitchen, so
                            // modifiers cooked elsewhere are marked separate.
                            var modifiers = CreateModifierKitchenOrderItems(
                                orderItemProduct.AssignedModifiers,
                                orderItemProduct.AvailableGroupModifiers,
                                orderItemProduct.AvailableSimpleModifiers,
                                orderItemProduct.Product,
                                templatedModifierParamsCache,
                                orderItemProduct.Amount,
                                isSplitted: false,
                                parentKitchenId: cookingItem.Kitchen?.Id,
                                kitchenOrder: kitchenOrder,
                                screen: screen,
                                order: order,
                                packedStatusOnCookingEnabled: packedStatusOnCookingEnabled);
                            item.Modifiers.AddRange(modifiers);
                            // As in the remote path, the item becomes separate if any attached
                            // modifier is separate.
                            item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                            result.Add(item);
                        }
                    }
                }

                foreach (var orderItemProduct in orderItemGuest.OfType<IOrderCompoundItem>())
                {
                    var cookingItem = kitchenOrder?.Items?.FirstOrDefault(x => x.BaseOrderItemId == orderItemProduct.Id);

                    if (cookingItem != null)
                    {
                        var item = CreateCompoundKitchenOrderItem(order, orderItemProduct, currencySettings, cookingItem, screen, packedStatusOnCookingEnabled);
                        if (item != null)
                        {
                            item.GuestName = guestName;
                            // Modifiers are merged as common, primary component, then secondary
                            // component. Available group and simple modifiers are merged as
                            // common, then component. Templated parameters are looked up for the
                            // primary component's product, and the compound item's own Amount is
                            // the parent amount.
                            var modifiers = CreateModifierKitchenOrderItems(
                                (orderItemProduct.CommonModifiers ?? Enumerable.Empty<IOrderModifierItem>())
                                     .Concat(orderItemProduct.PrimaryComponent?.Modifiers ?? Enumerable.Empty<IOrderModifierItem>())
                                     .Concat(orderItemProduct.SecondaryComponent?.Modifiers ?? Enumerable.Empty<IOrderModifierItem>())
                                     .ToList(),
                                (orderItemProduct.AvailableCommonGroupModifiers ?? Enumerable.Empty<IFixedGroupModifier>())
                                     .Concat(orderItemProduct?.AvailableComponentGroupModifiers ?? Enumerable.Empty<IFixedGroupModifier>())
                                     .ToList(),
                                (orderItemProduct.AvailableCommonSimpleModifiers ?? Enumerable.Empty<IFixedSimpleModifier>())
                                     .Concat(orderItemProduct?.AvailableComponentSimpleModifiers ?? Enumerable.Empty<IFixedSimpleModifier>())
                                     .ToList(),
                                orderItemProduct.PrimaryComponent.Product,
                                templatedModifierParamsCache,
                                orderItemProduct.Amount,
                                isSplitted: false,
                                parentKitchenId: cookingItem.Kitchen?.Id,
                                kitchenOrder: kitchenOrder,
                                screen: screen,
                                order: order,
                                packedStatusOnCookingEnabled: packedStatusOnCookingEnabled);
                            item.Modifiers.AddRange(modifiers);
                            item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                            result.Add(item);
                        }
                    }
                }
            }

            return result.ToArray();
        }


        private KitchenOrderModifier[] CreateModifierKitchenOrderItems(
            IReadOnlyCollection<IOrderModifierItem> assignedModifiers,
            IReadOnlyCollection<IFixedGroupModifier> availableGroupModifiers,
            IReadOnlyList<IFixedSimpleModifier> availableSimpleModifiers,
            IProduct parentProduct,
            IDictionary<Guid, IReadOnlyList<ITemplatedModifierParams>> templatedModifierParamsCache,
            decimal compoundAmount = 0m,
            bool isSplitted = false,
            Guid? parentKitchenId = null,
            IKitchenOrder kitchenOrder = null,
            KdsScreenDto screen = null,
            IOrder order = null,
            bool packedStatusOnCookingEnabled = false)
        {
            // The assigned and group collections are required. The simple list may be null and is
            // then simply not searched.
            if (assignedModifiers == null)
            {
                throw new ArgumentNullException(nameof(assignedModifiers));
            }

            if (availableGroupModifiers == null)
            {
                throw new ArgumentNullException(nameof(availableGroupModifiers));
            }

            var result = new List<KitchenOrderModifier>();
            // Parameters are looked up once per parent product and reused for every modifier in
            // the loop.
            var templatedModifierParams = GetTemplatedModifierParams(parentProduct, templatedModifierParamsCache);

            // Group children that default to a positive amount and are hidden at their default,
            // but have no assigned modifier with the same product and group, become isDeleted
            // placeholders. They are listed before the assigned modifiers.
            var children = availableGroupModifiers
                .SelectMany(g => g.Items.Where(i => i.DefaultAmount > 0 && i.HideIfDefaultAmount && !assignedModifiers.Any(p => IsMatchingGroupedModifier(p, g.ProductGroup, i.Product))))
                .ToList();

            foreach (var modifier in children)
            {
                result.Add(CreateDeletedModifierKitchenOrderItem(modifier, _restaurantCache.DisplayRelativeNumberOfModifiers, isDeleted: true));
            }

            foreach (var mod in assignedModifiers)
            {
                // The kitchen-side counterpart is used here only for its IsHidden flag. Kitchen
                // data is attached later in CreateAssignedModifierKitchenOrderItem.
                var itemModifier = FindKitchenOrderModifier(kitchenOrder, mod.Id);
                // Prefers a child with the same product group and falls back to the first child
                // with the same product.
                var groupModifier = FindMatchingGroupedChildModifier(mod, availableGroupModifiers);

                // Only logged. The amount then falls back to simple or templated defaults.
                if (groupModifier == null && mod.ProductGroup != null)
                {
                    PluginContext.Log.Warn($"[ModifierAmount] Group modifier not found in AvailableGroupModifiers for '{mod.Product.Name}' " +
                        $"(productId={mod.Product.Id}, productGroupId={mod.ProductGroup.Id}). " +
                        $"Available groups: {availableGroupModifiers.Count}, " +
                        $"total children: {availableGroupModifiers.SelectMany(g => g.Items).Count()}");
                }

                // Simple modifiers are matched by product id only.
                var simpleModifier = availableSimpleModifiers?.FirstOrDefault(s => s.Product.Id == mod.Product.Id);
                // The amount counts as independent of the dish amount if the order modifier, the
                // group child or the simple modifier says so.
                var amountIndependentOfParentAmount = mod.AmountIndependentOfParentAmount
                                                      || groupModifier?.AmountIndependentOfParentAmount == true
                                                      || simpleModifier?.AmountIndependentOfParentAmount == true;

                // Количество модификатора в расчёте на одну порцию блюда.
                var priceAmount = GetConventionalModifierAmount(mod.Amount, compoundAmount, amountIndependentOfParentAmount);

                // Если модификатор не найден среди групповых и простых модификаторов,
                // берём количество по умолчанию из параметров шаблонных модификаторов блюда
                var templatedModifierAmount =
                    templatedModifierParams?.FirstOrDefault(p => p.Product != null && p.Product.Id == mod.Product.Id && (p.ProductGroup == null && mod.ProductGroup == null || p.ProductGroup != null && mod.ProductGroup != null && p.ProductGroup.Id == mod.ProductGroup.Id))?.DefaultAmount
                    ?? templatedModifierParams?.FirstOrDefault(p => p.Product != null && p.Product.Id == mod.Product.Id)?.DefaultAmount;

                // The default amount is taken from the group child, then the simple modifier, then
                // the templated parameters (an exact group match first, then any match by
                // product), and finally 0.
                var modifierAmount = groupModifier?.DefaultAmount
                                     ?? simpleModifier?.DefaultAmount
                                     ?? templatedModifierAmount
                                     ?? 0;

                // При включённом автоумножении показываем общее количество модификатора в заказе,
                // иначе — количество на одну порцию блюда.
                var shouldDisplayTotalAmount = ShouldDisplayTotalModifierAmount(screen, compoundAmount, amountIndependentOfParentAmount);
                // For example, with a dish amount of 3 and a modifier amount of 6 that depends on
                // it, the per-portion value is 2. If the role enables auto-multiply, 6 is shown
                // instead.
                var modifierAmountInOrder = shouldDisplayTotalAmount ? mod.Amount : priceAmount;

                var roundedModifierAmountInOrder = NormalizeAmount(modifierAmountInOrder) ?? modifierAmountInOrder;

                // Для простых модификаторов (без группы) решаем, скрывать ли количество, равное количеству по умолчанию.
                var shouldHideSimpleModifierAmountAtDefault = groupModifier == null
                    && simpleModifier != null
                    && ModifierAmountFallbackHelper.ShouldHideSimpleModifierAmountAtDefault(
                        NormalizeAmount(priceAmount) ?? priceAmount,
                        modifierAmount,
                        amountIndependentOfParentAmount,
                        _restaurantCache.DisplayRelativeNumberOfModifiers);
                // A matched group child's HideIfDefaultAmount wins. Without one, the amount is
                // hidden if the simple-modifier rule says so or the kitchen-side modifier is
                // hidden.
                var modifierHideIfDefaultAmount = groupModifier?.HideIfDefaultAmount
                                                  ?? (shouldHideSimpleModifierAmountAtDefault || itemModifier?.IsHidden == true);

                // The display string is computed by ModifierAmountHelper from the shown amount,
                // the default amount, the hide flag, the independence flag and the restaurant's
                // relative-amount setting.
                var modifierAmountValue = ModifierAmountHelper.CalculateModifierAmountString(roundedModifierAmountInOrder, modifierAmount, modifierHideIfDefaultAmount, false, amountIndependentOfParentAmount, _restaurantCache.DisplayRelativeNumberOfModifiers);

                // A non-null display string is passed, so the fallback formatting inside
                // CreateAssignedModifierKitchenOrderItem is bypassed for these modifiers.
                var resultModifier = CreateAssignedModifierKitchenOrderItem(mod, amountIndependentOfParentAmount, compoundAmount, isSplitted, parentKitchenId, kitchenOrder, packedStatusOnCookingEnabled, screen, order, modifierAmountValue);
                result.Add(resultModifier);
            }

            return result.ToArray();
        }

        private static IFixedChildModifier FindMatchingGroupedChildModifier(
            IOrderModifierItem modifier,
            IReadOnlyCollection<IFixedGroupModifier> availableGroupModifiers)
        {
            if (modifier == null)
            {
                throw new ArgumentNullException(nameof(modifier));
            }

            if (availableGroupModifiers == null)
            {
                throw new ArgumentNullException(nameof(availableGroupModifiers));
            }

            // Remembers the first child with the same product while the search continues for one
            // that also matches the group. For example, if product P sits in groups G1 and G2, a
            // modifier from G2 gets the G2 child, while a modifier from G3 gets the G1 child.
            IFixedChildModifier productMatch = null;

            foreach (var availableGroupModifier in availableGroupModifiers)
            {
                foreach (var groupItem in availableGroupModifier.Items)
                {
                    // Product ids are compared through null-conditionals, so two children and
                    // modifiers that both lack a product also match each other.
                    if (groupItem.Product?.Id != modifier.Product?.Id)
                    {
                        continue;
                    }

                    if (productMatch == null)
                    {
                        productMatch = groupItem;
                    }

                    if (IsSameProductGroup(availableGroupModifier.ProductGroup, modifier.ProductGroup))
                    {
                        return groupItem;
                    }
                }
            }

            return productMatch;
        }

        private static bool IsMatchingGroupedModifier(IOrderModifierItem modifier, IProductGroup groupProductGroup, IProduct product)
        {
            if (modifier == null)
            {
                throw new ArgumentNullException(nameof(modifier));
            }

            // A modifier matches when its product id equals the given product's id and its group
            // is the same by IsSameProductGroup, where two missing groups count as equal.
            return modifier.Product?.Id == product?.Id && IsSameProductGroup(modifier.ProductGroup, groupProductGroup);
        }

        // Compares product groups by id; two missing groups are considered equal
        private static bool IsSameProductGroup(IProductGroup leftGroup, IProductGroup rightGroup)
        {
            if (leftGroup == null || rightGroup == null)
            {
                return leftGroup == null && rightGroup == null;
            }

            return leftGroup.Id == rightGroup.Id;
        }

        private static IReadOnlyList<ITemplatedModifierParams> GetTemplatedModifierParams(
            IProduct parentProduct,
            IDictionary<Guid, IReadOnlyList<ITemplatedModifierParams>> templatedModifierParamsCache)
        {
            // No parent product means no templated defaults, and the cache is not touched.
            if (parentProduct == null)
            {
                return null;
            }

            // The cache is keyed by the parent product id.
            if (templatedModifierParamsCache != null && templatedModifierParamsCache.TryGetValue(parentProduct.Id, out var cachedValue))
            {
                return cachedValue;
            }

            var value = PluginContext.Operations.TryGetTemplatedModifiersParamsByProduct(parentProduct);
            if (templatedModifierParamsCache != null)
            {
                // A null lookup result is cached too, so repeated misses for the same product
                // within one order are not retried.
                templatedModifierParamsCache[parentProduct.Id] = value;
            }

            return value;
        }

        private KitchenOrderItem CreateProductKitchenOrderItem(
            IOrder order,
            IOrderProductItem orderItemProduct,
            ICurrencySettings currencySettings,
            IKitchenOrderCookingItem kitchenItem = null,
            KdsScreenDto screen = null,
            bool packedStatusOnCookingEnabled = false)
        {
            // Both arguments are required. The cooking item may be null, in which case only names,
            // amount, size and kitchen are filled.
            if (orderItemProduct == null)
            {
                throw new ArgumentNullException(nameof(orderItemProduct));
            }

            if (currencySettings == null)
            {
                throw new ArgumentNullException(nameof(currencySettings));
            }

            // Product, Product.Name and Product.KitchenName are dereferenced without null checks,
            // so a null product or a whitespace-only kitchen name paired with a null Name throws
            // below at Trim.
            var product = string.IsNullOrWhiteSpace(orderItemProduct.Product.KitchenName) ? orderItemProduct.Product.Name : orderItemProduct.Product.KitchenName;
            var size = string.IsNullOrWhiteSpace(orderItemProduct.Size?.KitchenName) ? orderItemProduct.Size?.Name : orderItemProduct.Size?.KitchenName;
            var name = product;
            // A deleted base order or a deleted cooking item gives Cancelled. Without a cooking
            // item, the order's own status decides.
            var status = CalculateKitchenItemStatus(order, kitchenItem, packedStatusOnCookingEnabled);
            // The id comes from the cooking item (Guid.Empty without one). The ItemGuid is the
            // order item id as a string, which is what CalculateOrderWithWriteOff compares
            // against. The cooking item's kitchen wins over the order item's kitchen for
            // KitchenId.
            var resultOrderItem = new KitchenOrderItem(kitchenItem?.Id ?? Guid.Empty, name.Trim(), status, $"{orderItemProduct.Id}", FormatItemAmount(orderItemProduct.Amount), size, isSeparate: false)
            {
                SourceCookingItem = kitchenItem,
                KitchenName = orderItemProduct.Kitchen?.Name,
                KitchenId = kitchenItem?.Kitchen?.Id ?? orderItemProduct.Kitchen?.Id
            };

            if (kitchenItem != null)
            {
                resultOrderItem.Comment = kitchenItem.Comment?.Deleted == false ? kitchenItem.Comment.Comment : null;
                resultOrderItem.Deleted = kitchenItem.Deleted;
                // Write-off comes from the order item's deletion method, which the kitchen order
                // does not carry.
                resultOrderItem.WithWriteOff = (orderItemProduct.DeletionMethod?.RemovalType?.WriteoffType ?? WriteoffType.None) != WriteoffType.None;

                if (kitchenItem.Deleted)
                {
                    PluginContext.Log.Info($"[WithWriteOff] Item '{name}' (id={orderItemProduct.Id}): deleted={kitchenItem.Deleted}, " +
                        $"writeoffType={orderItemProduct.DeletionMethod?.RemovalType?.WriteoffType}, withWriteOff={resultOrderItem.WithWriteOff}");
                }
                resultOrderItem.ServeTime = kitchenItem.ServeTime;
                resultOrderItem.CookingTime = kitchenItem.CookingTime;
                resultOrderItem.EstimatedCookingBeginTime = kitchenItem.EstimatedCookingBeginTime;
                resultOrderItem.ProcessingCompleteTime = kitchenItem.ProcessingCompleteTime;
                resultOrderItem.IsCookingStarted = kitchenItem.IsCookingStarted;
                // Course values outside -1 to 20 become null, with a warning.
                resultOrderItem.Course = MapCourse(kitchenItem.Course, name);

                var status2 = kitchenItem.ProcessingStatus;

                // Same predicate rules as ApplyScreenPredicatesToItem: first matching ShowStatus
                // for the item's kitchen, readonly when there is no bump target, readonly when
                // nothing matches, and editable when deleted.
                var predicates = screen?.MainItemPredicates?.Where(x => x.ProductionPlace == kitchenItem.Kitchen?.Id).ToList();
                if (predicates?.Any() == true)
                {
                    var KDSOrderKitchenStatus = status2.MapToWebKitchenStatusInt(kitchenItem.EstimatedCookingBeginTime.HasValue);

                    var predicate = predicates.FirstOrDefault(x => (int)x.ShowStatus == KDSOrderKitchenStatus);

                    if (predicate != null)
                    {
                        resultOrderItem.BumpToProcessingStatus = predicate.BumpToStatus == null ? (KitchenOrderItemProcessingStatus?)null : predicate.BumpToStatus.Value.MapToProcessingStatus();
                        resultOrderItem.BumpToKdsStatus = predicate.BumpToStatus == null ? (KDSItemKitchenStatus?)null : MapKitchenStatusToKds(resultOrderItem.BumpToProcessingStatus.Value, packedStatusOnCookingEnabled);
                        resultOrderItem.IsReadOnly = predicate.BumpToStatus == null;
                        resultOrderItem.IsFinalState = !predicates.Any(x => x.ProductionPlace == kitchenItem.Kitchen?.Id && x.ShowStatus == predicate.BumpToStatus);
                    }
                    else
                    {
                        resultOrderItem.IsReadOnly = true;
                    }
                    if (resultOrderItem.Deleted)
                    {
                        resultOrderItem.IsReadOnly = false;
                    }
                }
            }
            else
            {
                // Reached only for direct calls, because CreateKitchenOrderItems calls this method
                // only after finding a cooking item.
                PluginContext.Log.Warn("Empty kitchenItem " + name);
            }

            return resultOrderItem;
        }

        private KitchenOrderItem CreateCompoundKitchenOrderItem(
            IOrder order,
            IOrderCompoundItem orderItemProduct,
            ICurrencySettings currencySettings,
            IKitchenOrderCookingItem kitchenItem = null,
            KdsScreenDto screen = null,
            bool packedStatusOnCookingEnabled = false)
        {
            if (orderItemProduct == null)
            {
                throw new ArgumentNullException(nameof(orderItemProduct));
            }

            if (currencySettings == null)
            {
                throw new ArgumentNullException(nameof(currencySettings));
            }

            // Name and amount come from the primary component, which is dereferenced without a
            // null check. A compound item without a primary component throws here.
            var product = string.IsNullOrWhiteSpace(orderItemProduct.PrimaryComponent.Product.KitchenName) ? orderItemProduct.PrimaryComponent.Product.Name : orderItemProduct.PrimaryComponent.Product.KitchenName;
            var size = string.IsNullOrWhiteSpace(orderItemProduct.Size?.KitchenName) ? orderItemProduct.Size?.Name : orderItemProduct.Size?.KitchenName;
            var name = product;
            var status = CalculateKitchenItemStatus(order, kitchenItem, packedStatusOnCookingEnabled);
            var resultOrderItem = new KitchenOrderItem(kitchenItem?.Id ?? Guid.Empty, name.Trim(), status, $"{orderItemProduct.Id}", FormatItemAmount(orderItemProduct.PrimaryComponent.Amount), size, isSeparate: false)
            {
                SourceCookingItem = kitchenItem,
                KitchenName = orderItemProduct.Kitchen?.Name,
                KitchenId = kitchenItem?.Kitchen?.Id ?? orderItemProduct.Kitchen?.Id
            };

            if (kitchenItem != null)
            {
                resultOrderItem.Comment = kitchenItem.Comment?.Deleted == false ? kitchenItem.Comment.Comment : null;
                resultOrderItem.Deleted = kitchenItem.Deleted;
                // Write-off again comes from the order item's deletion method. The remaining
                // kitchen fields and predicate rules match the product item.
                resultOrderItem.WithWriteOff = (orderItemProduct.DeletionMethod?.RemovalType?.WriteoffType ?? WriteoffType.None) != WriteoffType.None;

                if (kitchenItem.Deleted)
                {
                    PluginContext.Log.Info($"[WithWriteOff] CompoundItem '{name}' (id={orderItemProduct.Id}): deleted={kitchenItem.Deleted}, " +
                        $"writeoffType={orderItemProduct.DeletionMethod?.RemovalType?.WriteoffType}, withWriteOff={resultOrderItem.WithWriteOff}");
                }
                resultOrderItem.ServeTime = kitchenItem.ServeTime;
                resultOrderItem.CookingTime = kitchenItem.CookingTime;
                resultOrderItem.EstimatedCookingBeginTime = kitchenItem.EstimatedCookingBeginTime;
                resultOrderItem.ProcessingCompleteTime = kitchenItem.ProcessingCompleteTime;
                resultOrderItem.IsCookingStarted = kitchenItem.IsCookingStarted;
                resultOrderItem.Course = MapCourse(kitchenItem.Course, name);

                var status2 = kitchenItem.ProcessingStatus;

                // Same predicate evaluation as for product items, keyed by the cooking item's
                // kitchen.
                var predicates = screen?.MainItemPredicates?.Where(x => x.ProductionPlace == kitchenItem.Kitchen?.Id).ToList();
                if (predicates?.Any() == true)
                {
                    var KDSOrderKitchenStatus = status2.MapToWebKitchenStatusInt(kitchenItem.EstimatedCookingBeginTime.HasValue);

                    var predicate = predicates.FirstOrDefault(x => (int)x.ShowStatus == KDSOrderKitchenStatus);

                    if (predicate != null)
                    {
                        resultOrderItem.BumpToProcessingStatus = predicate.BumpToStatus == null ? (KitchenOrderItemProcessingStatus?)null : predicate.BumpToStatus.Value.MapToProcessingStatus();
                        resultOrderItem.BumpToKdsStatus = predicate.BumpToStatus == null ? (KDSItemKitchenStatus?)null : MapKitchenStatusToKds(resultOrderItem.BumpToProcessingStatus.Value, packedStatusOnCookingEnabled);
                        resultOrderItem.IsReadOnly = predicate.BumpToStatus == null;
                        resultOrderItem.IsFinalState = !predicates.Any(x => x.ProductionPlace == kitchenItem.Kitchen?.Id && x.ShowStatus == predicate.BumpToStatus);
                    }
                    else
                    {
                        resultOrderItem.IsReadOnly = true;
                    }
                    if (resultOrderItem.Deleted)
                    {
                        resultOrderItem.IsReadOnly = false;
                    }
                }
            }
            else
            {
                PluginContext.Log.Warn("Empty kitchenItem " + name);
            }

            return resultOrderItem;
        }

        private KitchenOrderModifier CreateAssignedModifierKitchenOrderItem(
            IOrderModifierItem orderItemModifier,
            bool amountIndependentOfParentAmount,
            decimal parentAmount = 0,
            bool isSplitted = false,
            Guid? parentKitchenId = null,
            IKitchenOrder kitchenOrder = null,
            bool packedStatusOnCookingEnabled = false,
            KdsScreenDto screen = null,
            IOrder order = null,
            string amountDisplayString = null)
        {
            // The status starts as Unknown and is replaced only when a kitchen-side counterpart is
            // found. Without one, the modifier stays Unknown.
            if (orderItemModifier == null)
            {
                throw new ArgumentNullException(nameof(orderItemModifier));
            }

            // Fallback amount, used only when no display string was passed in. For example, 4 with
            // a dependent parent amount of 2 gives 2 per portion, and a split doubles it back to
            // 4.
            decimal modifierAmount = orderItemModifier.Amount;
            if (!amountIndependentOfParentAmount && parentAmount > 1m)
            {
                modifierAmount /= parentAmount;
            }

            if (isSplitted)
            {
                modifierAmount *= 2;
            }

            var modifierName = string.IsNullOrWhiteSpace(orderItemModifier.Product.KitchenName) ? orderItemModifier.Product.Name?.Trim() : orderItemModifier.Product.KitchenName.Trim();
            // Missing deletion data counts as no write-off. Deleted modifiers are logged with the
            // decision so it can be traced.
            var isWriteOff = (orderItemModifier.DeletionMethod?.RemovalType?.WriteoffType ?? WriteoffType.None) != WriteoffType.None;

            if (orderItemModifier.Deleted)
            {
                PluginContext.Log.Info($"[WithWriteOff] Modifier '{modifierName}' (id={orderItemModifier.Id}): deleted={orderItemModifier.Deleted}, " +
                    $"writeoffType={orderItemModifier.DeletionMethod?.RemovalType?.WriteoffType}, withWriteOff={isWriteOff}");
            }

            var modifier = new KitchenOrderModifier(orderItemModifier.Id, modifierName.Trim(), KDSItemKitchenStatus.Unknown,
                orderItemModifier.Id.ToString(), amountDisplayString ?? FormatAbsoluteModifierAmount(modifierAmount, amountIndependentOfParentAmount), null, isDeleted: false)
            {
                Deleted = orderItemModifier.Deleted,
                WithWriteOff = isWriteOff,
                KitchenName = orderItemModifier.Kitchen?.Name,
                KitchenId = orderItemModifier.Kitchen?.Id
            };

            // Populate modifier-level kitchen data from IKitchenOrderModifierItem
            var modifierKitchenItem = FindKitchenOrderModifier(kitchenOrder, orderItemModifier.Id);
            // Timing, status and kitchen come from the kitchen order's modifier. Its kitchen
            // overrides the order modifier's kitchen when present.
            if (modifierKitchenItem != null)
            {
                modifier.SourceModifierItem = modifierKitchenItem;
                modifier.ServeTime = modifierKitchenItem.ServeTime;
                modifier.CookingTime = modifierKitchenItem.CookingTime;
                modifier.EstimatedCookingBeginTime = modifierKitchenItem.EstimatedCookingBeginTime;
                modifier.ProcessingCompleteTime = modifierKitchenItem.ProcessingCompleteTime;
                modifier.KitchenStatus = CalculateKitchenModifierStatus(
                    order,
                    modifierKitchenItem,
                    modifierKitchenItem.ProcessingStatus,
                    packedStatusOnCookingEnabled);

                if (modifierKitchenItem.Kitchen != null)
                {
                    modifier.KitchenId = modifierKitchenItem.Kitchen.Id;
                    modifier.KitchenName = modifierKitchenItem.Kitchen.Name;
                }
            }

            // Per-predicate readonly логика для separate модификаторов.
            // use resolved kitchen (from the kitchen order modifier, or the order modifier's own as fallback)
            // to determine which predicate applies in multi-kitchen screens.
            var modKitchenId = modifier.KitchenId ?? orderItemModifier.Kitchen?.Id;
            // The kitchen resolved above is compared with the parent's. As with items, unknown
            // kitchens on either side leave only the modifier's own flag.
            var modIsSeparateResult = orderItemModifier.IsSeparate ||
                (parentKitchenId.HasValue && modKitchenId.HasValue && parentKitchenId.Value != modKitchenId.Value);
            modifier.IsSeparate = modIsSeparateResult;
            // Predicate flags need the kitchen-side modifier, because its processing status is
            // what gets matched. Without it, a separate modifier keeps its defaults.
            if (modIsSeparateResult && modifierKitchenItem != null && screen != null)
            {
                var predicates = screen.MainItemPredicates?
                    .Where(x => x.ProductionPlace == modifierKitchenItem.Kitchen?.Id).ToList();
                if (predicates?.Any() == true)
                {
                    var status = modifierKitchenItem.ProcessingStatus;
                    var modKdsStatus = status.MapToWebKitchenStatusInt(modifierKitchenItem.EstimatedCookingBeginTime.HasValue);
                    var matchingPred = predicates.FirstOrDefault(x => (int)x.ShowStatus == modKdsStatus);
                    if (matchingPred != null)
                    {
                        modifier.IsReadOnly = matchingPred.BumpToStatus == null;
                        modifier.IsFinalState = !predicates.Any(x =>
                            x.ProductionPlace == modifierKitchenItem.Kitchen?.Id &&
                            x.ShowStatus == matchingPred.BumpToStatus);
                    }
                    else
                    {
                        modifier.IsReadOnly = true;
                    }
                    if (orderItemModifier.Deleted) modifier.IsReadOnly = false;
                }
            }

            return modifier;
        }

        private static IKitchenOrderModifierItem FindKitchenOrderModifier(IKitchenOrder kitchenOrder, Guid modifierId)
        {
            // Guid.Empty is treated as "no id", because placeholder modifiers are built with it.
            if (kitchenOrder?.Items == null || modifierId == Guid.Empty)
                return null;

            // Searches every cooking item. For compound items the order is primary component,
            // secondary component, then common modifiers, and the first match by
            // BaseOrderModifierId is returned.
            foreach (var cookingItem in kitchenOrder.Items)
            {
                if (cookingItem is IKitchenOrderProductItem productItem)
                {
                    var mod = FindKitchenModifier(productItem.Modifiers, modifierId);
                    if (mod != null) return mod;
                }
                else if (cookingItem is IKitchenOrderCompoundItem compoundItem)
                {
                    var mod = FindKitchenModifier(compoundItem.PrimaryComponent?.Modifiers, modifierId)
                           ?? FindKitchenModifier(compoundItem.SecondaryComponent?.Modifiers, modifierId)
                           ?? FindKitchenModifier(compoundItem.CommonModifiers, modifierId);
                    if (mod != null) return mod;
                }
            }
            return null;
        }

        private static IKitchenOrderModifierItem FindKitchenModifier(IEnumerable<IKitchenOrderModifierItem> modifiers, Guid modifierId)
        {
            if (modifiers == null)
                return null;
            // Matches by BaseOrderModifierId, the link from a kitchen modifier back to the order
            // modifier.
            return modifiers.FirstOrDefault(m => m.BaseOrderModifierId == modifierId);
        }


        private static KitchenOrderModifier CreateDeletedModifierKitchenOrderItem(
            IFixedChildModifier zeroAmountModifier,
            bool showDeltaAmount,
            bool isDeleted = false)
        {
            if (zeroAmountModifier == null)
            {
                throw new ArgumentNullException(nameof(zeroAmountModifier));
            }

            // Kitchen name unless blank, otherwise the trimmed plain name. The name may be null
            // when both are missing.
            var modifierName = string.IsNullOrWhiteSpace(zeroAmountModifier.Product.KitchenName)
                ? zeroAmountModifier.Product.Name?.Trim()
                : zeroAmountModifier.Product.KitchenName.Trim();

            // A placeholder with an empty id, ItemGuid and amount, and Unknown status, so it never
            // takes part in bumping or the amount display.
            var modifier = new KitchenOrderModifier(
                Guid.Empty,
                modifierName,
                KDSItemKitchenStatus.Unknown,
                string.Empty,
                string.Empty,
                null,
                isDeleted);

            return modifier;
        }


        private string GetRemoteModifierAmountDisplayString(
            decimal modifierAmount,
            decimal parentAmount,
            bool isAmountIndependentOfParentAmount,
            KdsScreenDto screen)
        {
            // Chooses between the total and the per-portion amount, then formats it. Negative
            // amounts yield a null string.
            var displayAmount = GetDisplayModifierAmount(
                modifierAmount,
                parentAmount,
                isAmountIndependentOfParentAmount,
                screen);

            return FormatAbsoluteModifierAmount(displayAmount, isAmountIndependentOfParentAmount);
        }

        private decimal GetDisplayModifierAmount(
            decimal totalModifierAmount,
            decimal parentAmount,
            bool amountIndependentOfParentAmount,
            KdsScreenDto screen)
        {
            // Shows the total only when it differs in meaning from the per-portion amount, that is
            // for dependent modifiers on a dish with an amount above 1 whose role enables
            // auto-multiply.
            return ShouldDisplayTotalModifierAmount(screen, parentAmount, amountIndependentOfParentAmount)
                ? totalModifierAmount
                : GetConventionalModifierAmount(totalModifierAmount, parentAmount, amountIndependentOfParentAmount);
        }

        private static decimal GetConventionalModifierAmount(
            decimal totalModifierAmount,
            decimal parentAmount,
            bool amountIndependentOfParentAmount)
        {
            // For example, 6 on a dish amount of 3 gives 2. A parent amount of 1 or less,
            // including 0, leaves the amount unchanged, which also avoids dividing by zero.
            return amountIndependentOfParentAmount || parentAmount <= 1m
                ? totalModifierAmount
                : totalModifierAmount / parentAmount;
        }

        private bool ShouldDisplayTotalModifierAmount(
            KdsScreenDto screen,
            decimal parentAmount,
            bool amountIndependentOfParentAmount)
        {
            // For independent modifiers and single portions, total and per-portion are the same,
            // so the setting only matters otherwise.
            return !amountIndependentOfParentAmount
                   && parentAmount > 1m
                   && IsAutoMultiplyModifiersEnabled(screen);
        }

        private RoleDisplaySettings GetRoleDisplaySettings(KdsScreenDto screen)
        {
            // Screens without a role have no display settings, which turns off both auto-multiply
            // and relative amounts.
            if (screen?.RoleGuid == null)
                return null;

            // Uses the cached settings only. A missing settings object, role table or role yields
            // null.
            var settings = _settingsService.GetCached();
            if (settings == null || settings.Roles == null
                || !settings.Roles.TryGetValue(screen.RoleGuid.Value, out var role))
                return null;

            return role?.Display;
        }

        private bool IsAutoMultiplyModifiersEnabled(KdsScreenDto screen)
        {
            // Auto-multiply counts as on only when role display settings exist, relative amounts
            // are off and AutoMultiplyModifiers is set.
            var display = GetRoleDisplaySettings(screen);
            if (display == null)
                return false;

            // Mutual exclusivity with RelativeModifierAmount: when relative is on,
            // auto-multiplication is not applied.
            if (display.RelativeModifierAmount)
                return false;

            return display.AutoMultiplyModifiers;
        }

        private bool IsRelativeModifierAmountEnabled(KdsScreenDto screen)
        {
            // True only when the screen's role has display settings with RelativeModifierAmount
            // set.
            return GetRoleDisplaySettings(screen)?.RelativeModifierAmount == true;
        }

        private static string FormatAbsoluteModifierAmount(decimal amount, bool isAmountIndependentOfParentAmount)
        {
            // A negative amount becomes a null display string. Any other amount, including 0, is
            // formatted by ModifierAmountHelper.
            var normalizedAmount = NormalizeAmount(amount);
            return normalizedAmount == null
                ? null
                : ModifierAmountHelper.CalculateItemAmountString(normalizedAmount.Value);
        }

        private static string FormatItemAmount(decimal amount)
        {
            // Same rule as for modifiers: a negative amount gives null, and everything else is
            // formatted as an item amount string.
            var normalizedAmount = NormalizeAmount(amount);
            return normalizedAmount == null
                ? null
                : ModifierAmountHelper.CalculateItemAmountString(normalizedAmount.Value);
        }

        private static decimal? NormalizeAmount(decimal amount)
        {
            // Negative amounts become null, while zero and positive amounts pass through
            // unchanged.
            return amount < 0 ? (decimal?)null : amount;
        }

        private static KDSItemKitchenStatus MapKitchenStatusToKds(KitchenOrderItemProcessingStatus kitchenOrderStatus, bool packedStatusOnCookingEnabled)
        {
            // The packed flag shifts the later stages one step: Processing4 shows as Processed and
            // Processed as Packed, while Idle shows as Waiting instead of ReadyToCook.
            // Unrecognized values are logged and become Unknown.
            switch (kitchenOrderStatus)
            {
                case KitchenOrderItemProcessingStatus.Idle:
                    return packedStatusOnCookingEnabled ? KDSItemKitchenStatus.Waiting : KDSItemKitchenStatus.ReadyToCook;
                case KitchenOrderItemProcessingStatus.Processing1:
                    return KDSItemKitchenStatus.Processing1;
                case KitchenOrderItemProcessingStatus.Processing2:
                    return KDSItemKitchenStatus.Processing2;
                case KitchenOrderItemProcessingStatus.Processing3:
                    return KDSItemKitchenStatus.Processing3;
                case KitchenOrderItemProcessingStatus.Processing4:
                    return packedStatusOnCookingEnabled ? KDSItemKitchenStatus.Processed : KDSItemKitchenStatus.Processing4;
                case KitchenOrderItemProcessingStatus.Processed:
                    return packedStatusOnCookingEnabled ? KDSItemKitchenStatus.Packed : KDSItemKitchenStatus.Processed;
                case KitchenOrderItemProcessingStatus.Served:
                    return KDSItemKitchenStatus.Served;
                default:
                    PluginContext.Log.Warn($"Unknown KitchenOrderItemProcessingStatus: {kitchenOrderStatus}");
                    return KDSItemKitchenStatus.Unknown;
            }
        }

        /// <summary>
        /// Вычисляет статус заказа на основе статусов его позиций и модификаторов.
        /// Отменённый IOrder всегда даёт статус Cancelled.
        /// </summary>
        private static KDSOrderKitchenStatus CalculateOrderKitchenStatus(IOrder order, KitchenOrder resultOrder)
        {
            // A deleted IOrder wins over any item state. The rest mirrors
            // CalculateOrderKitchenStatusFromItems.
            if (order?.Status == OrderStatus.Deleted)
                return KDSOrderKitchenStatus.Cancelled;

            if (resultOrder.Items == null)
                return KDSOrderKitchenStatus.New;

            // Deleted items are ignored. If only deleted items remain, the order is Cancelled; if
            // there are no items at all, it is New.
            var allItems = resultOrder.Items.Where(item => item != null && !item.Deleted).ToList();

            if (!allItems.Any())
            {
                // Если есть удалённые позиции и нет активных — заказ отменён, иначе новый
                return resultOrder.Items.Any(item => item != null && item.Deleted)
                    ? KDSOrderKitchenStatus.Cancelled
                    : KDSOrderKitchenStatus.New;
            }

            // Собираем top-level non-separate items
            var itemStatuses = allItems
                .Where(item => !item.IsSeparate || item.UnfilteredSeparateModifiers == null)
                .Select(item => item.KitchenStatus)
                .ToList();

            // Собираем не-deleted модификаторы из всех позиций
            var modifierStatuses = allItems
                .SelectMany(item => item.Modifiers.Where(m => m != null && !m.Deleted))
                .Select(m => m.KitchenStatus)
                .ToList();

            var allStatuses = new List<KDSItemKitchenStatus>(itemStatuses);
            allStatuses.AddRange(modifierStatuses);

            // Агрегация: если все статусы достигли терминального состояния
            if (allStatuses.All(status => status == KDSItemKitchenStatus.Served))
                return KDSOrderKitchenStatus.Served;

            // Same precedence as the remote aggregation: Served, then Packed, Processed, any
            // processing stage, ReadyToCook, Waiting (as New) and all Cancelled. Any other mix is
            // logged and becomes Unknown.
            if (allStatuses.Any(status => status == KDSItemKitchenStatus.Packed)
                && allStatuses.All(status => status == KDSItemKitchenStatus.Packed || status == KDSItemKitchenStatus.Served))
                return KDSOrderKitchenStatus.Packed;

            if (allStatuses.Any(status => status == KDSItemKitchenStatus.Processed)
                && allStatuses.All(status => status == KDSItemKitchenStatus.Processed
                    || status == KDSItemKitchenStatus.Packed
                    || status == KDSItemKitchenStatus.Served))
                return KDSOrderKitchenStatus.Processed;

            if (allStatuses.Any(status =>
                status == KDSItemKitchenStatus.Processing1
                || status == KDSItemKitchenStatus.Processing2
                || status == KDSItemKitchenStatus.Processing3
                || status == KDSItemKitchenStatus.Processing4))
                return KDSOrderKitchenStatus.Processing;

            if (allStatuses.Any(status => status == KDSItemKitchenStatus.ReadyToCook))
                return KDSOrderKitchenStatus.ReadyToCook;

            if (allStatuses.Any(status => status == KDSItemKitchenStatus.Waiting))
                return KDSOrderKitchenStatus.New;

            if (allStatuses.All(status => status == KDSItemKitchenStatus.Cancelled))
                return KDSOrderKitchenStatus.Cancelled;

            // The log identifies the base order id here instead of the kitchen order id.
            var statusCounts = string.Join(", ", 
                allStatuses.GroupBy(s => s).Select(g => $"{g.Key}={g.Count()}"));
            PluginContext.Log.Error($"Unable to determine kitchen order status. Order ID: {order?.Id}, Items count: {allItems.Count}, Statuses: [{statusCounts}]");
            return KDSOrderKitchenStatus.Unknown;
        }

        /// <summary>
        /// Вычисляет статус кухонной позиции: Cancelled при отменённом IOrder или удалённой позиции,
        /// иначе по статусу IKitchenOrder; без кухонной позиции — по статусу IOrder.
        /// </summary>
        private static KDSItemKitchenStatus CalculateKitchenItemStatus(IOrder order, IKitchenOrderCookingItem kitchenItem, bool packedStatusOnCookingEnabled)
        {
            // IOrder status overrides everything for terminal states
            if (order.Status == OrderStatus.Deleted || (kitchenItem != null && kitchenItem.Deleted))
                return KDSItemKitchenStatus.Cancelled;

            // order is dereferenced without a null check, so callers must pass a base order. With
            // a cooking item, Idle is split by the estimated begin time before the shared mapping
            // is used.
            if (kitchenItem != null)
            {
                if (kitchenItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle
                    && kitchenItem.EstimatedCookingBeginTime.HasValue)
                    return KDSItemKitchenStatus.ReadyToCook;

                if (kitchenItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle
                    && !kitchenItem.EstimatedCookingBeginTime.HasValue)
                    return KDSItemKitchenStatus.Waiting;

                return MapKitchenStatusToKds(kitchenItem.ProcessingStatus, packedStatusOnCookingEnabled);
            }

            // Fallback for items without KitchenOrder — use IOrder.Status
            if (order.Status == OrderStatus.Closed)
                return KDSItemKitchenStatus.Served;
            // Without a cooking item, a closed order shows its items as Served, an order at the
            // bill stage as Processing1, and anything else as Waiting.
            if (order.Status == OrderStatus.Bill)
                return KDSItemKitchenStatus.Processing1;
            return KDSItemKitchenStatus.Waiting;
        }

        private static KDSItemKitchenStatus CalculateKitchenModifierStatus(
            IOrder order,
            IKitchenOrderModifierItem modifierKitchenItem,
            KitchenOrderItemProcessingStatus status,
            bool packedStatusOnCookingEnabled)
        {
            // The status is passed separately from the kitchen item, but callers pass the item's
            // own ProcessingStatus. The Idle split and the fallbacks mirror
            // CalculateKitchenItemStatus.
            if (order.Status == OrderStatus.Deleted || (modifierKitchenItem != null && modifierKitchenItem.Deleted))
                return KDSItemKitchenStatus.Cancelled;

            if (modifierKitchenItem != null)
            {
                if (status == KitchenOrderItemProcessingStatus.Idle)
                {
                    if (modifierKitchenItem.EstimatedCookingBeginTime == null)
                    {
                        return KDSItemKitchenStatus.Waiting;
                    }

                    return KDSItemKitchenStatus.ReadyToCook;
                }

                return MapKitchenStatusToKds(status, packedStatusOnCookingEnabled);
            }

            // Fallback for modifiers without KitchenOrder — use IOrder.Status
            if (order.Status == OrderStatus.Closed)
                return KDSItemKitchenStatus.Served;
            // Modifiers without a kitchen counterpart fall back to the order status: Bill gives
            // Processing1, and anything besides Closed gives Waiting.
            if (order.Status == OrderStatus.Bill)
                return KDSItemKitchenStatus.Processing1;
            return KDSItemKitchenStatus.Waiting;
        }

        private static int? MapCourse(OrderItemCourse course, string itemName)
        {
            var value = (int)course;
            // Only values from -1 to 20 are kept. For example, 3 stays 3, while 25 is logged with
            // the item name and becomes null.
            if (value >= -1 && value <= 20)
            {
                return value;
            }

            PluginContext.Log.Warn($"Item '{itemName}' has invalid Course value: {value}. Expected -1..20. Setting Course to null.");
            return null;
        }
    }
}
