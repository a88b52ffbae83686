/*
 * Turns a kitchen order into the display model a kitchen screen shows. It joins the kitchen order
 * with its base order when one can be found, or, when a setting allows, builds the model from the
 * kitchen order's own data alone. Each item and modifier gets a KDS status mapped from its
 * processing status. The screen's MainItemPredicates for the item's production place then decide
 * the bump target, the read-only flag and the final-state flag. The order status is rolled up from
 * item and modifier statuses in a fixed priority order. RecalculateOrderStatus can be run again on
 * a built order; it switches to order-level predicates when the screen has them, and otherwise
 * re-derives dish read-only flags from separate modifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Settings;
using Brarovo.Front.Api.WebKDS.Extensions;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class OrderFactory
    {
        /// <summary>
        /// Read only through null-conditional access in CreateKitchenOrder, so a null settings
        /// object is tolerated and behaves as if orders from other terminal groups are hidden.
        /// </summary>
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Supplies the currency settings that CreateKitchenOrderItems requires to be non-null; the
        /// constructor rejects a null cache so that lookup cannot fail later.
        /// </summary>
        private readonly RestaurantCacheService _restaurantCache;

        /// <summary>
        /// appSettings may be null, while restaurantCache must not be; both are kept for the
        /// lifetime of the factory and are the only instance state it holds.
        /// </summary>
        public OrderFactory(AppSettings appSettings, RestaurantCacheService restaurantCache)
        {
            _appSettings = appSettings;
            _restaurantCache = restaurantCache ?? throw new ArgumentNullException(nameof(restaurantCache));
        }

        /// <summary>
        /// Returns null, rather than throwing, for a null kitchen order, and also for a kitchen
        /// order whose base order cannot be resolved unless ShowKitchenOrdersFromAllTerminalGroups
        /// is on. packedStatusOnCookingEnabled is threaded down to every status mapping and shifts
        /// the processing-to-KDS mapping by one step (see MapKitchenStatusToKds).
        /// </summary>
        public KitchenOrder CreateKitchenOrder(IKitchenOrder kitchenOrder,
            IReadOnlyList<IOrder> orders,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            if (kitchenOrder == null)
            {
                PluginContext.Log.Warn("Make order failed. Kitchen order is null");
                return null;
            }

            // The lookup only runs when BaseOrderId is not Guid.Empty. It first searches the
            // caller's orders list, where a null list is allowed and skipped, and only falls back
            // to TryGetOrderById when no list entry has that id.
            var baseOrder = kitchenOrder.BaseOrderId != Guid.Empty
                ? orders?.FirstOrDefault(x => x.Id == kitchenOrder.BaseOrderId) ?? PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId)
                : null;

            if (baseOrder == null)
            {
                // The comparison with true makes both a null settings object and a false flag take
                // the null return, so unresolved orders are dropped by default.
                if (_appSettings?.ShowKitchenOrdersFromAllTerminalGroups == true)
                {
                    return CreateKitchenOrderFromRemote(kitchenOrder, screen, packedStatusOnCookingEnabled);
                }
                return null;
            }

            // Number comes from the base order, and Items holds only base-order items that have a
            // matching kitchen item. The table is the first table's number, the client is the
            // first guest with a non-blank name, and the guest count is 0 when there are no
            // guests. The service type falls back to DeliveryByCourier when the order has no order
            // type, and it is lower-cased in both cases.
            var resultOrder = new KitchenOrder
            {
                SourceKitchenOrder = kitchenOrder,
                Id = kitchenOrder.Id,
                Number = baseOrder.Number,
                Items = CreateKitchenOrderItems(baseOrder.Items, _restaurantCache.Currency, baseOrder, kitchenOrder, screen, packedStatusOnCookingEnabled),
                TableNumber = baseOrder.Tables?.FirstOrDefault()?.Number.ToString(),
                ClientName = baseOrder.Guests?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Name))?.Name,
                ClientsCount = baseOrder.Guests?.Count ?? 0,
                OrderServiceType = (baseOrder.OrderType?.OrderServiceType.ToString() ?? OrderServiceTypes.DeliveryByCourier.ToString()).ToLower(),
                ExternalNumber = baseOrder.ExternalNumber,
                Waiter = baseOrder.Waiter?.Name,
                OrderTypeName = baseOrder.OrderType?.Name,
                TabName = baseOrder.TabName,
                OrderComment = baseOrder.Comment,
                OriginName = baseOrder.OriginName,
                IsReadOnly = false
            };

            // Calculate order status using the same logic as in treeview requests
            resultOrder.KitchenStatus = CalculateOrderKitchenStatus(baseOrder, resultOrder);
            // Runs after the status is calculated because the status roll-up reads
            // resultOrder.Items, which the initializer has just filled; the display name is then
            // looked up for that status.
            resultOrder.KitchenStatusName = GetKitchenStatusDisplayName(resultOrder.KitchenStatus);

            // For delivery orders, a non-blank delivery client name replaces the guest-derived
            // name set in the initializer, so it wins even when a guest also has a name.
            if (baseOrder is IDeliveryOrder deliveryOrder && !string.IsNullOrWhiteSpace(deliveryOrder.ClientName))
            {
                resultOrder.ClientName = deliveryOrder.ClientName;
            }

            return resultOrder;
        }

        /// <summary>
        /// Creates KitchenOrder from IKitchenOrder only (no IOrder from database).
        /// Used when order is not in local DB yet (e.g. ShowKitchenOrdersFromAllTerminalGroups).
        /// </summary>
        private KitchenOrder CreateKitchenOrderFromRemote(
            IKitchenOrder kitchenOrder,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            // Returns null for a null kitchen order; with a non-null one it always yields a model,
            // even when there are no items.
            if (kitchenOrder == null)
                return null;

            // With no base order there is no guest, client count or order comment, so these are
            // set to null or zero explicitly. The table comes from the kitchen order's single
            // Table rather than a list of tables.
            var resultOrder = new KitchenOrder
            {
                SourceKitchenOrder = kitchenOrder,
                Id = kitchenOrder.Id,
                Number = kitchenOrder.Number,
                Items = CreateKitchenOrderItemsFromRemote(kitchenOrder, screen, packedStatusOnCookingEnabled),
                TableNumber = kitchenOrder.Table?.Number.ToString(),
                Waiter = kitchenOrder.Waiter?.Name,
                OrderServiceType = (kitchenOrder.OrderType?.OrderServiceType.ToString() ?? OrderServiceTypes.DeliveryByCourier.ToString()).ToLower(),
                ExternalNumber = kitchenOrder.ExternalNumber,
                OrderTypeName = kitchenOrder.OrderType?.Name,
                TabName = kitchenOrder.TabName,
                OriginName = kitchenOrder.OriginName,
                IsReadOnly = false,
                ClientName = null,
                ClientsCount = 0,
                OrderComment = null
            };

            // Status from kitchen items (no IOrder available for CalculateOrderKitchenStatus)
            resultOrder.KitchenStatus = CalculateOrderKitchenStatusFromItems(resultOrder);
            // The status comes from the items built above, so it must stay after the initializer
            // that assigns Items.
            resultOrder.KitchenStatusName = GetKitchenStatusDisplayName(resultOrder.KitchenStatus);

            return resultOrder;
        }

        /// <summary>
        /// Walks the kitchen items in their stored order. Product items and compound items each get
        /// an item plus its modifiers; any other kind of cooking item is skipped. A null kitchen
        /// order or null item list gives an empty array rather than null.
        /// </summary>
        private KitchenOrderItem[] CreateKitchenOrderItemsFromRemote(IKitchenOrder kitchenOrder,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            if (kitchenOrder?.Items == null)
                return Array.Empty<KitchenOrderItem>();

            var items = new List<KitchenOrderItem>();

            foreach (var cookingItem in kitchenOrder.Items)
            {
                // The item's own kitchen id is passed as the parent kitchen so that modifiers
                // cooked in a different kitchen can be flagged as separate.
                if (cookingItem is IKitchenOrderProductItem productItem)
                {
                    var item = CreateProductKitchenOrderItemFromRemote(productItem, screen, packedStatusOnCookingEnabled);
                    if (item != null)
                    {
                        var modifiers = CreateModifierKitchenOrderItemsFromRemote(
                            productItem.Modifiers, productItem.ZeroAmountModifiersData, productItem.Kitchen?.Id, screen, packedStatusOnCookingEnabled);
                        item.Modifiers.AddRange(modifiers);
                        // An item is marked separate as soon as any of its modifiers is separate,
                        // and this is set only after the modifiers are attached.
                        item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                        items.Add(item);
                    }
                }
                else if (cookingItem is IKitchenOrderCompoundItem compoundItem)
                {
                    // Compound items take their modifiers from CommonModifiers and
                    // ZeroAmountCommonModifiersData; component-level modifiers are not added to
                    // the display item here.
                    var item = CreateCompoundKitchenOrderItemFromRemote(compoundItem, screen, packedStatusOnCookingEnabled);
                    if (item != null)
                    {
                        var modifiers = CreateModifierKitchenOrderItemsFromRemote(
                            compoundItem.CommonModifiers, compoundItem.ZeroAmountCommonModifiersData, compoundItem.Kitchen?.Id, screen, packedStatusOnCookingEnabled);
                        item.Modifiers.AddRange(modifiers);
                        item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                        items.Add(item);
                    }
                }
            }

            // Returns a fresh array, so later changes to the list do not affect the order model.
            return items.ToArray();
        }

        /// <summary>
        /// Builds a product display item from kitchen data only and returns null for a null item.
        /// The name prefers the product's KitchenName and falls back to Name, then to "Unknown";
        /// the size name follows the same preference but stays null when neither name is present.
        /// </summary>
        private KitchenOrderItem CreateProductKitchenOrderItemFromRemote(
            IKitchenOrderProductItem productItem,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            if (productItem == null)
                return null;

            var kitchenName = string.IsNullOrWhiteSpace(productItem.Product?.KitchenName)
                ? productItem.Product?.Name
                : productItem.Product?.KitchenName;
            var sizeName = string.IsNullOrWhiteSpace(productItem.Size?.KitchenName)
                ? productItem.Size?.Name
                : productItem.Size?.KitchenName;

            var productName = kitchenName?.Trim() ?? "Unknown";
            // Status uses the remote rules: deleted becomes Cancelled, and Idle splits on whether
            // an estimated cooking start exists.
            var status = CalculateKitchenItemStatusFromRemote(productItem, packedStatusOnCookingEnabled);

            // The constructor takes the kitchen item id, the trimmed name, the status, the base
            // order item id as text, the amount as text and the size. A negative amount becomes
            // null through NormalizeAmount, so the amount text is null, while zero stays "0". The
            // comment is copied only when a comment object exists and is not deleted.
            var orderItem = new KitchenOrderItem(
                productItem.Id,
                productName,
                status,
                productItem.BaseOrderItemId.ToString(),
                NormalizeAmount(productItem.Amount)?.ToString(),
                sizeName)
            {
                SourceCookingItem = productItem,
                KitchenName = productItem.Kitchen?.Name,
                KitchenId = productItem.Kitchen?.Id,
                Comment = productItem.Comment?.Deleted == false ? productItem.Comment.Comment : null,
                Deleted = productItem.Deleted,
                ServeTime = productItem.ServeTime,
                CookingTime = productItem.CookingTime,
                EstimatedCookingBeginTime = productItem.EstimatedCookingBeginTime,
                ProcessingCompleteTime = productItem.ProcessingCompleteTime,
                IsCookingStarted = productItem.IsCookingStarted,
                Course = MapCourse(productItem.Course, productName)
            };

            // Runs last because it reads Deleted, which the initializer has just set, to force
            // deleted items back to editable.
            ApplyScreenPredicatesToItem(orderItem, productItem, screen, packedStatusOnCookingEnabled);
            return orderItem;
        }

        /// <summary>
        /// Same as the product variant, except that the name and amount come from the primary
        /// component. A missing primary component gives amount 0, and that is shown as "0".
        /// </summary>
        private KitchenOrderItem CreateCompoundKitchenOrderItemFromRemote(
            IKitchenOrderCompoundItem compoundItem,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            if (compoundItem == null)
                return null;

            // The condition is written with a negation, but the result is the same preference as
            // elsewhere: KitchenName when it is not blank, otherwise Name.
            var kitchenName = !string.IsNullOrWhiteSpace(compoundItem.PrimaryComponent?.Product?.KitchenName)
                ? compoundItem.PrimaryComponent?.Product?.KitchenName
                : compoundItem.PrimaryComponent?.Product?.Name;
            var sizeName = string.IsNullOrWhiteSpace(compoundItem.Size?.KitchenName)
                ? compoundItem.Size?.Name
                : compoundItem.Size?.KitchenName;

            var productName = kitchenName?.Trim() ?? "Unknown";
            var status = CalculateKitchenItemStatusFromRemote(compoundItem, packedStatusOnCookingEnabled);

            var orderItem = new KitchenOrderItem(
                compoundItem.Id,
                productName,
                status,
                compoundItem.BaseOrderItemId.ToString(),
                NormalizeAmount(compoundItem.PrimaryComponent?.Amount ?? 0m)?.ToString(),
                sizeName)
            {
                SourceCookingItem = compoundItem,
                KitchenName = compoundItem.Kitchen?.Name,
                KitchenId = compoundItem.Kitchen?.Id,
                Comment = compoundItem.Comment?.Deleted == false ? compoundItem.Comment.Comment : null,
                Deleted = compoundItem.Deleted,
                ServeTime = compoundItem.ServeTime,
                CookingTime = compoundItem.CookingTime,
                EstimatedCookingBeginTime = compoundItem.EstimatedCookingBeginTime,
                ProcessingCompleteTime = compoundItem.ProcessingCompleteTime,
                IsCookingStarted = compoundItem.IsCookingStarted,
                Course = MapCourse(compoundItem.Course, productName)
            };

            // Screen predicates are matched against the compound item's own kitchen, not the
            // component's kitchen.
            ApplyScreenPredicatesToItem(orderItem, compoundItem, screen, packedStatusOnCookingEnabled);
            return orderItem;
        }

        /// <summary>
        /// Sets the bump target and the read-only and final-state flags from the screen predicates
        /// for the item's kitchen. Example: the kitchen has one predicate showing status A that
        /// bumps to B, and one showing B with no bump. An item at A gets bump target B, is
        /// editable, and is not final because B is shown. An item at B is read-only and final. An
        /// item at a status no predicate shows is read-only. Deleted items are always editable.
        /// </summary>
        private void ApplyScreenPredicatesToItem(KitchenOrderItem orderItem,
            IKitchenOrderCookingItem kitchenItem,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            if (kitchenItem == null)
                return;

            // With no screen or no predicates the item keeps its default flags and no bump target.
            var screenCookingPlaces = screen?.MainItemPredicates;
            if (screenCookingPlaces == null)
                return;

            // Only predicates for this item's production place count; a kitchen item with no
            // kitchen has a null id and matches only predicates whose place is also null.
            screenCookingPlaces = screenCookingPlaces.Where(x => x.ProductionPlace == kitchenItem.Kitchen?.Id).ToList();
            if (!screenCookingPlaces.Any())
                return;

            var currentKitchenStatus = kitchenItem.ProcessingStatus;
            // The estimated cooking start is passed along so that Idle can be told apart as
            // waiting or ready. The result is an int compared with each predicate's ShowStatus
            // cast to int.
            var kdsStatus = currentKitchenStatus.MapToWebKitchenStatusInt(kitchenItem.EstimatedCookingBeginTime.HasValue);
            // If several predicates for the kitchen show the same status, the first one in list
            // order decides.
            var predicate = screenCookingPlaces.FirstOrDefault(x => (int)x.ShowStatus == kdsStatus);
            if (predicate != null)
            {
                // A null BumpToStatus leaves both bump fields null; otherwise the bump status is
                // mapped to a processing status and then to a KDS item status using the same
                // packed flag.
                orderItem.BumpToProcessingStatus = predicate.BumpToStatus?.MapToProcessingStatus();
                orderItem.BumpToKdsStatus = orderItem.BumpToProcessingStatus != null ? MapKitchenStatusToKds(orderItem.BumpToProcessingStatus.Value, packedStatusOnCookingEnabled) : (KDSItemKitchenStatus?)null;
                // A predicate with no bump target marks the end of this screen's workflow for the
                // item, so the item cannot be bumped and is read-only.
                orderItem.IsReadOnly = predicate.BumpToStatus == null;
                // Final when no predicate on this kitchen shows the bump target, meaning the item
                // would leave this screen after the bump. It is also final when there is no bump
                // target at all.
                orderItem.IsFinalState = !screenCookingPlaces.Any(x => x.ProductionPlace == kitchenItem.Kitchen?.Id && x.ShowStatus == predicate.BumpToStatus);
            }
            else
            {
                // The item's current status is not shown by this screen's predicates, so it cannot
                // be bumped here.
                orderItem.IsReadOnly = true;
            }

            // Deleted items are forced editable whatever the predicates say, so that a
            // cancellation can still be acted on.
            if (orderItem.Deleted)
            {
                orderItem.IsReadOnly = false;
            }
        }

        /// <summary>
        /// Builds modifiers from kitchen data. Zero-amount entries come first as deleted
        /// placeholders with an empty id, Unknown status, empty id text, empty source text and
        /// amount "0". Real modifiers follow in their given order. Entries with a null Product are
        /// dropped in both lists, and either list may be null.
        /// </summary>
        private KitchenOrderModifier[] CreateModifierKitchenOrderItemsFromRemote(
            IReadOnlyList<IKitchenOrderModifierItem> modifiers,
            IReadOnlyList<IKitchenOrderZeroAmountModifierData> zeroAmountData,
            Guid? parentKitchenId,
            KdsScreenDto screen,
            bool packedStatusOnCookingEnabled)
        {
            var result = new List<KitchenOrderModifier>();

            if (zeroAmountData != null)
            {
                foreach (var zeroAmount in zeroAmountData)
                {
                    if (zeroAmount?.Product != null)
                    {
                        var productName = string.IsNullOrWhiteSpace(zeroAmount.Product.KitchenName)
                            ? zeroAmount.Product.Name?.Trim()
                            : zeroAmount.Product.KitchenName.Trim();
                        // The placeholder shows a removed modifier by name only; its Guid.Empty id
                        // never matches a real kitchen modifier.
                        result.Add(new KitchenOrderModifier(
                            Guid.Empty,
                            productName ?? "Unknown",
                            KDSItemKitchenStatus.Unknown,
                            string.Empty,
                            string.Empty,
                            "0",
                            deleted: true));
                    }
                }
            }

            if (modifiers != null)
            {
                foreach (var mod in modifiers)
                {
                    if (mod?.Product != null)
                    {
                        var productName = string.IsNullOrWhiteSpace(mod.Product.KitchenName)
                            ? mod.Product.Name?.Trim()
                            : mod.Product.KitchenName.Trim();
                        // Deleted becomes Cancelled; Idle becomes Waiting without an estimated
                        // start and ReadyToCook with one; other statuses go through
                        // MapKitchenStatusToKds.
                        var modKitchenStatus = CalculateKitchenModifierStatusFromRemote(mod, packedStatusOnCookingEnabled);

                        // The modifier's own id is used both as its id and as its source id text,
                        // and there is no size. The constructor's deleted flag is false, but the
                        // initializer then overwrites Deleted with the modifier's real state.
                        var modifier = new KitchenOrderModifier(
                            mod.Id,
                            productName ?? "Unknown",
                            modKitchenStatus,
                            mod.Id.ToString(),
                            NormalizeAmount(mod.Amount)?.ToString(),
                            null,
                            deleted: false)
                        {
                            Deleted = mod.Deleted,
                            KitchenName = mod.Kitchen?.Name,
                            KitchenId = mod.Kitchen?.Id,
                            SourceModifierItem = mod,
                            ServeTime = mod.ServeTime,
                            CookingTime = mod.CookingTime,
                            EstimatedCookingBeginTime = mod.EstimatedCookingBeginTime,
                            ProcessingCompleteTime = mod.ProcessingCompleteTime
                        };

                        var modifierKitchenId = mod.Kitchen?.Id;
                        // Example: parent kitchen P and modifier kitchen Q make the modifier
                        // separate. Same kitchens, or a missing id on either side, leave only the
                        // modifier's own IsSeparate flag deciding.
                        modifier.IsSeparate = mod.IsSeparate ||
                            (parentKitchenId.HasValue && modifierKitchenId.HasValue && parentKitchenId.Value != modifierKitchenId.Value);

                        // Read-only and final state are worked out only for separate modifiers
                        // that have a kitchen and a screen. Modifiers get no bump target fields,
                        // unlike items.
                        if (modifier.IsSeparate && screen != null && mod.Kitchen != null)
                        {
                            var screenCookingPlaces = screen.MainItemPredicates?.Where(x => x.ProductionPlace == mod.Kitchen.Id).ToList();
                            // A separate modifier whose kitchen has no predicates on this screen
                            // keeps its default flags.
                            if (screenCookingPlaces != null && screenCookingPlaces.Any())
                            {
                                var kitchenStatus = mod.ProcessingStatus;
                                var hasWaitStatus = mod.EstimatedCookingBeginTime.HasValue;
                                var kdsStatus = kitchenStatus.MapToWebKitchenStatusInt(hasWaitStatus);
                                // This matches a predicate in the same way as for items, but
                                // against the modifier's own processing status and its estimated
                                // start.
                                var predicate = screenCookingPlaces.FirstOrDefault(x => (int)x.ShowStatus == kdsStatus);
                                if (predicate != null)
                                {
                                    modifier.IsReadOnly = predicate.BumpToStatus == null;
                                    // Final when no predicate for the modifier's kitchen shows its
                                    // bump target; a null bump target also makes it final.
                                    modifier.IsFinalState = !screenCookingPlaces.Any(x => x.ProductionPlace == mod.Kitchen.Id && x.ShowStatus == predicate.BumpToStatus);
                                }
                                else
                                {
                                    // The modifier's status is not among those this kitchen shows,
                                    // so it is locked.
                                    modifier.IsReadOnly = true;
                                }

                                // Deleted separate modifiers stay editable, mirroring the rule for
                                // items.
                                if (mod.Deleted)
                                {
                                    modifier.IsReadOnly = false;
                                }
                            }
                        }

                        result.Add(modifier);
                    }
                }
            }

            // Placeholders always come before real modifiers in the returned array.
            return result.ToArray();
        }

        /// <summary>
        /// Null becomes Unknown and deleted becomes Cancelled. Idle with an estimated cooking start
        /// becomes ReadyToCook, and Idle without one becomes Waiting. Every other status goes
        /// through MapKitchenStatusToKds with the packed flag. These checks run in this order, so a
        /// deleted item is Cancelled whatever its processing status.
        /// </summary>
        private static KDSItemKitchenStatus CalculateKitchenItemStatusFromRemote(
            IKitchenOrderCookingItem kitchenItem,
            bool packedStatusOnCookingEnabled)
        {
            if (kitchenItem == null)
                return KDSItemKitchenStatus.Unknown;

            if (kitchenItem.Deleted)
                return KDSItemKitchenStatus.Cancelled;

            if (kitchenItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle && kitchenItem.EstimatedCookingBeginTime.HasValue)
                return KDSItemKitchenStatus.ReadyToCook;

            if (kitchenItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle && kitchenItem.EstimatedCookingBeginTime == null)
                return KDSItemKitchenStatus.Waiting;

            return MapKitchenStatusToKds(kitchenItem.ProcessingStatus, packedStatusOnCookingEnabled);
        }

        /// <summary>
        /// Same rules as for items, applied to a single modifier: null becomes Unknown, deleted
        /// becomes Cancelled, and Idle splits on the estimated start.
        /// </summary>
        private static KDSItemKitchenStatus CalculateKitchenModifierStatusFromRemote(
            IKitchenOrderModifierItem modifierItem,
            bool packedStatusOnCookingEnabled)
        {
            if (modifierItem == null)
                return KDSItemKitchenStatus.Unknown;

            if (modifierItem.Deleted)
                return KDSItemKitchenStatus.Cancelled;

            var status = modifierItem.ProcessingStatus;
            if (status == KitchenOrderItemProcessingStatus.Idle)
            {
                if (!modifierItem.EstimatedCookingBeginTime.HasValue)
                    return KDSItemKitchenStatus.Waiting;
                return KDSItemKitchenStatus.ReadyToCook;
            }

            return MapKitchenStatusToKds(status, packedStatusOnCookingEnabled);
        }

        /// <summary>
        /// Calculates the order kitchen status from kitchen items only (no IOrder required).
        /// Same logic as CalculateOrderKitchenStatus but uses CalculateKitchenItemStatus for each item.
        /// </summary>
        private static KDSOrderKitchenStatus CalculateOrderKitchenStatusFromItems(KitchenOrder resultOrder)
        {
            // A null model or null item array counts as a new order.
            if (resultOrder?.Items == null)
                return KDSOrderKitchenStatus.New;

            // Deleted items are left out of the roll-up. If every item is deleted the order is
            // Cancelled; if there are no items at all it is New.
            var allItems = resultOrder.Items
                .Where(item => item != null && !item.Deleted)
                .ToList();

            if (!allItems.Any())
            {
                if (resultOrder.Items.Any(item => item != null && item.Deleted))
                    return KDSOrderKitchenStatus.Cancelled;
                return KDSOrderKitchenStatus.New;
            }

            // Such an item's own status is left out of the roll-up, but the modifiers it carries
            // are still counted below.
            static bool IsGroupModifierUnderSeparateItem(KitchenOrderItem item)
            {
                return item.IsSeparate && item.UnfilteredSeparateModifiers != null;
            }

            var itemStatuses = allItems
                .Where(item => !IsGroupModifierUnderSeparateItem(item))
                .Select(item => item.KitchenStatus)
                .ToList();

            // Modifiers of every non-deleted item are counted, including items whose own status
            // was excluded above; deleted modifiers are skipped.
            var modifierStatuses = allItems
                .SelectMany(item => item.Modifiers
                    .Where(m => m != null && !m.Deleted))
                .Select(m => m.KitchenStatus)
                .ToList();

            itemStatuses.AddRange(modifierStatuses);

            // Checks run in priority order and the first match wins. Examples: {Served} gives
            // Served; {Packed, Served} gives Packed; {Processed, Packed} gives Processed;
            // {Processed, Waiting} fails the Processed check and ends as New through Waiting;
            // {Processing2, ReadyToCook} gives Processing. If all remaining items were excluded
            // and none has modifiers, the list is empty and All makes the order Served.
            if (itemStatuses.All(status => status == KDSItemKitchenStatus.Served))
                return KDSOrderKitchenStatus.Served;
            if (itemStatuses.Any(status => status == KDSItemKitchenStatus.Packed))
            {
                if (itemStatuses.All(status => status == KDSItemKitchenStatus.Packed || status == KDSItemKitchenStatus.Served))
                    return KDSOrderKitchenStatus.Packed;
            }
            if (itemStatuses.Any(status => status == KDSItemKitchenStatus.Processed))
            {
                if (itemStatuses.All(status => status == KDSItemKitchenStatus.Processed ||
                                               status == KDSItemKitchenStatus.Packed ||
                                               status == KDSItemKitchenStatus.Served))
                    return KDSOrderKitchenStatus.Processed;
            }
            if (itemStatuses.Any(status => status == KDSItemKitchenStatus.Processing1
                                           || status == KDSItemKitchenStatus.Processing2
                                           || status == KDSItemKitchenStatus.Processing3
                                           || status == KDSItemKitchenStatus.Processing4))
                return KDSOrderKitchenStatus.Processing;
            if (itemStatuses.Any(status => status == KDSItemKitchenStatus.ReadyToCook))
                return KDSOrderKitchenStatus.ReadyToCook;
            if (itemStatuses.Any(status => status == KDSItemKitchenStatus.Waiting))
                return KDSOrderKitchenStatus.New;
            // A mix such as {Cancelled, Unknown} matches none of the checks and falls through to
            // Unknown.
            if (itemStatuses.All(status => status == KDSItemKitchenStatus.Cancelled))
                return KDSOrderKitchenStatus.Cancelled;
            if (itemStatuses.Where(s => s != KDSItemKitchenStatus.Cancelled).ToList().Any() == false)
                return KDSOrderKitchenStatus.Cancelled;

            // Reached only for combinations the chain does not cover, such as statuses that are
            // only Unknown.
            return KDSOrderKitchenStatus.Unknown;
        }

        /// <summary>
        /// Re-derives the order-level status and flags on an already built model. It does nothing
        /// when the model has no source kitchen order. Screens with order status predicates use a
        /// separate path and return from there. Otherwise the status comes from the base order when
        /// one is given, or from the items alone; IsFinalState is cleared; cancelled orders become
        /// editable and stop there. The remaining orders first update dish read-only flags, then
        /// compute the order's read-only flag.
        /// </summary>
        public void RecalculateOrderStatus(
            KitchenOrder order,
            KdsScreenDto screen = null,
            IOrder baseOrder = null)
        {
            if (order?.SourceKitchenOrder == null)
                return;

            // The order-level path ignores item statuses and baseOrder entirely.
            if (screen?.HasOrderStatusPredicates == true)
            {
                RecalculateOrderStatusIndependent(order, screen);
                return;
            }

            // With a base order, a deleted order becomes Cancelled before the item roll-up;
            // without one, only item states count.
            order.KitchenStatus = baseOrder == null
                ? CalculateOrderKitchenStatusFromItems(order)
                : CalculateOrderKitchenStatus(baseOrder, order);
            order.KitchenStatusName = GetKitchenStatusDisplayName(order.KitchenStatus);
            // Item-based screens do not track an order final state, so any earlier value is
            // cleared to null.
            order.IsFinalState = null;

            // A cancelled order stays editable so it can be dismissed, and its items are not
            // re-checked.
            if (order.KitchenStatus == KDSOrderKitchenStatus.Cancelled)
            {
                order.IsReadOnly = false;
                return;
            }

            // Production places are deduplicated. A null screen or null predicate list gives null,
            // which makes the dish update fall back to its rule for a screen without places.
            var screenCookingPlaces = screen?.MainItemPredicates?
                .Select(p => p.ProductionPlace)
                .Distinct()
                .ToList();

            // Must run before the order flag below, since it can turn dish items read-only.
            UpdateDishReadOnlyForSeparateModifiers(order, screenCookingPlaces);

            // The order is read-only when any non-separate item is read-only, or any item has a
            // separate modifier that is read-only. Example: a separate item that is itself
            // read-only does not lock the order unless one of its separate modifiers is read-only
            // too.
            order.IsReadOnly = order.Items?.Any(item =>
                item != null && (item.IsReadOnly && !item.IsSeparate ||
                item.Modifiers?.Any(m => m != null && m.IsSeparate && m.IsReadOnly) == true)) == true;
        }

        /// <summary>
        /// При включенном флаге OrderStatusPredicates определяет видимость и "готовность" заказа по KitchenOrderProcessingStatus,
        /// без зависимости от пищевой логики (alkoDish/foodDish).
        /// </summary>
        private void RecalculateOrderStatusIndependent(KitchenOrder order, KdsScreenDto screen)
        {
            // Only the source kitchen order's state is used here; item statuses do not affect the
            // result.
            var kitchenOrder = order.SourceKitchenOrder;

            // This check makes a base order lookup of its own, so it also covers orders built from
            // remote data.
            if (IsOrderCancelled(kitchenOrder, order))
            {
                // A cancelled order is editable and final at the same time: it can be dismissed
                // and has no further status on this screen.
                order.KitchenStatus = KDSOrderKitchenStatus.Cancelled;
                order.KitchenStatusName = GetKitchenStatusDisplayName(order.KitchenStatus);
                order.IsReadOnly = false;
                order.IsFinalState = true;
                return;
            }

            var currentProcessingStatus = kitchenOrder.ProcessingStatus;
            // The order status is mapped straight from the kitchen order's processing status.
            order.KitchenStatus = StatusExtentions.MapToKDSOrderKitchenStatus(currentProcessingStatus);
            order.KitchenStatusName = GetKitchenStatusDisplayName(order.KitchenStatus);

            // If several predicates show the same processing status, the first one decides.
            var predicate = screen.OrderStatusPredicates?.FirstOrDefault(p => p.ShowStatus == currentProcessingStatus);

            // Если предиката нет - заказ не виден, не обрабатываем
            // Если предикат есть, но BumpToStatus == null - это конечный статус, заказ окончательный
            order.IsReadOnly = predicate == null || predicate.BumpToStatus == null;

            // No predicate means the status is not configured for display; the order is then
            // read-only and final.
            if (predicate != null)
            {
                // Если BumpToStatus определен - проверяем, есть ли предикат для следующего статуса
                if (predicate.BumpToStatus != null)
                {
                    // Example: the current status is shown and bumps to X. If some predicate shows
                    // X, the order is not final; if none does, the bump would take it off the
                    // screen, so it is final. Either way it stays editable.
                    var nextStatus = StatusExtentions.MapToKitchenOrderProcessingStatus(predicate.BumpToStatus.Value);
                    var nextPredicate = screen.OrderStatusPredicates?.Any(p => p.ShowStatus == nextStatus) ?? false;
                    order.IsFinalState = !nextPredicate;
                    return;
                }
                else
                {
                    // BumpToStatus == null означает tillComplete, заказ конечный
                    order.IsFinalState = true;
                    // A predicate with no bump target was already marked read-only above; here it
                    // is also marked final.
                    return;
                }
            }

            // Если предиката нет - это означает, что статус не отображается, так как его нет в пользовательских настройках
            order.IsFinalState = true;
        }

        /// <summary>
        /// An order counts as cancelled when its base order is Deleted, when the source kitchen
        /// order has at least one item and all of them are deleted, or when the built model has at
        /// least one item and all are deleted. Empty item lists never count as cancelled. The base
        /// order is fetched through TryGetOrderById on every call.
        /// </summary>
        private static bool IsOrderCancelled(IKitchenOrder kitchenOrder, KitchenOrder order)
        {
            // Both a null kitchen order and a Guid.Empty base id skip the lookup and leave
            // baseOrder null.
            var baseOrder = kitchenOrder?.BaseOrderId != Guid.Empty && kitchenOrder != null
                ? PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId)
                : null;
            if (baseOrder?.Status == OrderStatus.Deleted)
                return true;
            if (kitchenOrder?.Items != null && kitchenOrder.Items.Any() && kitchenOrder.Items.All(item => item.Deleted))
                return true;
            if (order.Items != null && order.Items.Length > 0 && order.Items.All(item => item.Deleted))
                return true;
            return false;
        }

        /// <summary>
        /// Обновляет свойства IsReadOnly для блюд с отделяемыми модификаторами.
        /// Блюдо недоступно, пока отделяемые модификаторы других цехов не достигли статуса, в который переводится блюдо,
        /// а модификаторы своих цехов - текущего статуса блюда.
        /// </summary>
        private static void UpdateDishReadOnlyForSeparateModifiers(KitchenOrder order, List<Guid> screenCookingPlaces)
        {
            // Only non-separate items that have a bump target are changed. Items built here get a
            // bump target only from a predicate whose bump target is set, which also left them
            // editable, so this step can only lock them. The comparisons use the order of
            // KDSItemKitchenStatus values.
            if (order?.Items == null)
                return;

            foreach (var item in order.Items)
            {
                if (item == null || item.IsSeparate)
                    continue;

                // Without a bump target there is no status for the modifiers to reach, so the
                // item's read-only flag is left as it was.
                if (!item.BumpToKdsStatus.HasValue)
                    continue;

                // UnfilteredSeparateModifiers is used when present; otherwise the item's displayed
                // modifiers are used. Deleted and non-separate modifiers are ignored.
                var allModifiers = item.UnfilteredSeparateModifiers ?? item.Modifiers;
                var separateModifiers = allModifiers?.Where(m => m?.IsSeparate == true && !m.Deleted).ToList();
                if (separateModifiers == null || separateModifiers.Count == 0)
                    continue;

                if (screenCookingPlaces == null || !screenCookingPlaces.Any())
                {
                    // With no screen places, every separate modifier must already be at or past
                    // the dish's bump target for the dish to stay editable.
                    var allModifiersCanBeServed = separateModifiers.All(m => m.KitchenStatus >= item.BumpToKdsStatus.Value);
                    item.IsReadOnly = !allModifiersCanBeServed;
                }
                else
                {
                    var modifiersFromMyPlaces = separateModifiers.Where(m => m.KitchenId.HasValue && screenCookingPlaces.Contains(m.KitchenId.Value)).ToList();
                    // A modifier with no kitchen id is treated as coming from another place.
                    var modifiersFromOtherPlaces = separateModifiers.Where(m => (!m.KitchenId.HasValue || !screenCookingPlaces.Contains(m.KitchenId.Value))).ToList();

                    // Example: the dish is at Processing1 and bumps to Processed. Its own-place
                    // modifiers must be at least Processing1 and other-place modifiers at least
                    // Processed; if any falls short, the dish is read-only. An empty group passes
                    // its check.
                    var myModifiersAreProcessed = modifiersFromMyPlaces.All(m => m.KitchenStatus >= item.KitchenStatus);
                    var otherModifiersAreReady = modifiersFromOtherPlaces.All(m => m.KitchenStatus >= item.BumpToKdsStatus.Value);
                    var allMineAndOtherModifiersCanBeServed = myModifiersAreProcessed && otherModifiersAreReady;
                    item.IsReadOnly = !allMineAndOtherModifiersCanBeServed;
                }
            }
        }

        /// <summary>
        /// Отображаемые имена для статусов кухни KDSOrderKitchenStatus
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

        /// <summary>
        /// A status missing from the name table falls back to the Unknown name rather than
        /// throwing.
        /// </summary>
        private static string GetKitchenStatusDisplayName(KDSOrderKitchenStatus status)
        {
            return KitchenStatusNames.TryGetValue(status, out var name)
                ? name
                : KitchenStatusNames[KDSOrderKitchenStatus.Unknown];
        }

        /// <summary>
        /// Throws on a null item collection or currency settings. Items are grouped by guest, so
        /// the output goes guest by guest, with products before compounds inside each guest. An
        /// order item that has no kitchen item whose BaseOrderItemId equals its id is skipped
        /// without a log entry. The split flag is always false here.
        /// </summary>
        private KitchenOrderItem[] CreateKitchenOrderItems(IReadOnlyCollection<IOrderRootItem> orderItems,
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

            var itemsList = new List<KitchenOrderItem>();

            // Grouping uses the Guest value as the key, so items whose Guest is null form a group
            // of their own.
            var guestsGroup = orderItems.GroupBy(x => x.Guest);

            foreach (var group in guestsGroup)
            {
                var productItems = group.OfType<IOrderProductItem>();

                foreach (var productItem in productItems)
                {
                    // The first kitchen item pointing at this order item is used if there are
                    // several.
                    var matchingKitchenItem = kitchenOrder?.Items?
                        .FirstOrDefault(x => x.BaseOrderItemId == productItem.Id);
                    if (matchingKitchenItem != null)
                    {
                        var item = CreateProductKitchenOrderItem(order, productItem, currencySettings, matchingKitchenItem, screen, packedStatusOnCookingEnabled);
                        if (item != null)
                        {
                            // The product's amount is passed as the parent amount so that modifier
                            // amounts can be scaled per portion. The matching kitchen item's
                            // kitchen is the parent kitchen for the separate-modifier test.
                            var modifiers = CreateModifierKitchenOrderItems(productItem.AssignedModifiers,
                                productItem.AvailableGroupModifiers, productItem.Amount, false,
                                matchingKitchenItem.Kitchen?.Id,
                                kitchenOrder, screen, order, packedStatusOnCookingEnabled);
                            item.Modifiers.AddRange(modifiers);
                            item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                            itemsList.Add(item);
                        }
                    }
                }

                // Compound items use their common modifiers and common group modifiers.
                var compoundItems = group.OfType<IOrderCompoundItem>();

                foreach (var productItem in compoundItems)
                {
                    var matchingKitchenItem = kitchenOrder?.Items?
                        .FirstOrDefault(x => x.BaseOrderItemId == productItem.Id);
                    if (matchingKitchenItem != null)
                    {
                        var item = CreateCompoundKitchenOrderItem(order, productItem, currencySettings, matchingKitchenItem, screen, packedStatusOnCookingEnabled);
                        if (item != null)
                        {
                            var modifiers = CreateModifierKitchenOrderItems(productItem.CommonModifiers,
                                productItem.AvailableCommonGroupModifiers, productItem.Amount, false,
                                matchingKitchenItem.Kitchen?.Id,
                                kitchenOrder, screen, order, packedStatusOnCookingEnabled);
                            item.Modifiers.AddRange(modifiers);
                            item.IsSeparate = item.Modifiers.Any(m => m.IsSeparate);
                            itemsList.Add(item);
                        }
                    }
                }
            }

            return itemsList.ToArray();
        }

        /// <summary>
        /// Throws on null inputs. Hidden default modifiers that were removed come first, as deleted
        /// placeholders: group entries with a default amount above 0, marked hide-if-default, whose
        /// product is not assigned. Assigned modifiers follow, except those equal to a hidden
        /// default amount, which are left out as unchanged.
        /// </summary>
        private KitchenOrderModifier[] CreateModifierKitchenOrderItems(IReadOnlyCollection<IOrderModifierItem> assignedModifiers,
            IReadOnlyCollection<IFixedGroupModifier> availableGroupModifiers, decimal compoundAmount = 0m,
            bool isSplitted = false, Guid? parentKitchenId = null,
            IKitchenOrder kitchenOrder = null, KdsScreenDto screen = null, IOrder order = null, bool packedStatusOnCookingEnabled = false)
        {
            if (assignedModifiers == null)
                throw new ArgumentNullException(nameof(assignedModifiers));

            if (availableGroupModifiers == null)
                throw new ArgumentNullException(nameof(availableGroupModifiers));

            var kitchenModifiersList = new List<KitchenOrderModifier>();

            var deletedModifiers = availableGroupModifiers
                .SelectMany(g => g.Items)
                .Where(i => i.DefaultAmount > 0 && i.HideIfDefaultAmount &&
                            !assignedModifiers.Any(p => p.Product.Equals(i.Product)));

            foreach (var deletedModifier in deletedModifiers.ToList())
            {
                kitchenModifiersList.Add(CreateDeletedModifierKitchenOrderItem(deletedModifier, true));
            }

            foreach (var mod in assignedModifiers)
            {
                // Example: parent amount 3 and modifier amount 6 give 2 for the default
                // comparison. If either amount is 1 or less, the raw modifier amount is compared.
                var modifierAmount = compoundAmount > 1 && mod.Amount > 1 ? mod.Amount / compoundAmount : mod.Amount;

                // A modifier without a ProductGroup is never treated as a hidden default, so it is
                // always shown.
                var isDefaultItem = mod.ProductGroup != null && availableGroupModifiers
                    .SelectMany(g => g.Items)
                    .Any(i => i.Product.Equals(mod.Product) && i.DefaultAmount == modifierAmount &&
                              i.HideIfDefaultAmount);
                // The parent amount is passed unscaled; the per-portion division for display
                // happens inside the modifier builder, and only for amounts independent of the
                // parent.
                if (isDefaultItem != true)
                    kitchenModifiersList.Add(
                        CreateAssignedModifierKitchenOrderItem(mod, compoundAmount, isSplitted, parentKitchenId,
                            kitchenOrder, packedStatusOnCookingEnabled, screen, order));
            }

            return kitchenModifiersList.ToArray();
        }

        /// <summary>
        /// Throws on a null order item or null currency settings. The kitchen item may be null:
        /// then the id is Guid.Empty, the status comes from the order's status, timings and course
        /// stay unset, and a warning is logged. KitchenId prefers the kitchen item's kitchen, while
        /// KitchenName always comes from the order item's kitchen.
        /// </summary>
        private KitchenOrderItem CreateProductKitchenOrderItem(IOrder order, IOrderProductItem orderItemProduct,
            ICurrencySettings currencySettings, IKitchenOrderCookingItem kitchenItem = null, KdsScreenDto screen = null, bool packedStatusOnCookingEnabled = false)
        {
            if (orderItemProduct == null)
                throw new ArgumentNullException(nameof(orderItemProduct));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            // Assumes a non-null Product; the trimmed kitchen name or name becomes the display
            // name, with "Unknown" only when both are null.
            var kitchenName = string.IsNullOrWhiteSpace(orderItemProduct.Product.KitchenName)
                ? orderItemProduct.Product.Name
                : orderItemProduct.Product.KitchenName;
            var sizeName = string.IsNullOrWhiteSpace(orderItemProduct.Size?.KitchenName)
                ? orderItemProduct.Size?.Name
                : orderItemProduct.Size?.KitchenName;

            var productName = kitchenName?.Trim() ?? "Unknown";
            // The order is dereferenced for its status, so it must not be null.
            var status = CalculateKitchenItemStatus(order, kitchenItem, packedStatusOnCookingEnabled);

            var orderItem = new KitchenOrderItem(
                kitchenItem?.Id ?? Guid.Empty,
                productName,
                status,
                orderItemProduct.Id.ToString(),
                NormalizeAmount(orderItemProduct.Amount)?.ToString(),
                sizeName)
            {
                SourceCookingItem = kitchenItem,
                KitchenName = orderItemProduct.Kitchen?.Name,
                KitchenId = kitchenItem?.Kitchen?.Id ?? orderItemProduct.Kitchen?.Id
            };
            // Timings, comment, deleted state and course are copied only from kitchen data.
            if (kitchenItem != null)
            {
                orderItem.Comment = kitchenItem.Comment?.Deleted == false ? kitchenItem.Comment.Comment : null;
                orderItem.Deleted = kitchenItem.Deleted;
                orderItem.ServeTime = kitchenItem.ServeTime;
                orderItem.CookingTime = kitchenItem.CookingTime;
                orderItem.EstimatedCookingBeginTime = kitchenItem.EstimatedCookingBeginTime;
                orderItem.ProcessingCompleteTime = kitchenItem.ProcessingCompleteTime;
                orderItem.IsCookingStarted = kitchenItem.IsCookingStarted;
                orderItem.Course = MapCourse(kitchenItem.Course, productName);

                // Predicates are filtered to the kitchen item's kitchen id, not the order item's.
                var screenCookingPlaces = screen?.MainItemPredicates?.Where(x => x.ProductionPlace == kitchenItem.Kitchen?.Id).ToList();

                // Only a null predicate list skips this block. An empty filtered list still enters
                // it, finds no predicate, and leaves the item read-only unless it is deleted.
                if (screenCookingPlaces != null)
                {
                    var currentKitchenStatus = kitchenItem.ProcessingStatus;
                    var hasWaitStatus = kitchenItem.EstimatedCookingBeginTime.HasValue;
                    // Holds the int from MapToWebKitchenStatusInt that is compared with each
                    // predicate's ShowStatus; despite its name it is a local int.
                    var KDSOrderKitchenStatus = currentKitchenStatus.MapToWebKitchenStatusInt(hasWaitStatus);
                    var predicate = screenCookingPlaces.FirstOrDefault(x => (int)x.ShowStatus == KDSOrderKitchenStatus);
                    if (predicate != null)
                    {
                        // Same bump, read-only and final-state rules as
                        // ApplyScreenPredicatesToItem.
                        orderItem.BumpToProcessingStatus = predicate.BumpToStatus?.MapToProcessingStatus();
                        orderItem.BumpToKdsStatus = orderItem.BumpToProcessingStatus != null ? MapKitchenStatusToKds(orderItem.BumpToProcessingStatus.Value, packedStatusOnCookingEnabled) : (KDSItemKitchenStatus?)null;
                        orderItem.IsReadOnly = predicate.BumpToStatus == null;
                        orderItem.IsFinalState = !screenCookingPlaces.Any(x => x.ProductionPlace == kitchenItem.Kitchen?.Id && x.ShowStatus == predicate.BumpToStatus);
                    }
                    else
                    {
                        orderItem.IsReadOnly = true;
                    }

                    if (orderItem.Deleted)
                    {
                        // Deleted items end editable even when no predicate matched.
                        orderItem.IsReadOnly = false;
                    }
                }
            }
            else
            {
                // The item is still returned and shown, only without kitchen data.
                PluginContext.Log.Warn($"Empty kitchenItem {productName}");
            }

            return orderItem;
        }

        /// <summary>
        /// Same flow as the product builder, except that the name comes from the primary
        /// component's product and the kitchen comes from the compound item.
        /// </summary>
        private KitchenOrderItem CreateCompoundKitchenOrderItem(IOrder order, IOrderCompoundItem orderItemProduct,
            ICurrencySettings currencySettings, IKitchenOrderCookingItem kitchenItem = null, KdsScreenDto screen = null, bool packedStatusOnCookingEnabled = false)
        {
            if (orderItemProduct == null)
                throw new ArgumentNullException(nameof(orderItemProduct));

            if (currencySettings == null)
                throw new ArgumentNullException(nameof(currencySettings));

            var kitchenName = string.IsNullOrWhiteSpace(orderItemProduct.PrimaryComponent.Product.KitchenName)
                ? orderItemProduct.PrimaryComponent.Product.Name
                : orderItemProduct.PrimaryComponent.Product.KitchenName;
            var sizeName = string.IsNullOrWhiteSpace(orderItemProduct.Size?.KitchenName)
                ? orderItemProduct.Size?.Name
                : orderItemProduct.Size?.KitchenName;

            var productName = kitchenName.Trim();
            var status = CalculateKitchenItemStatus(order, kitchenItem, packedStatusOnCookingEnabled);

            var orderItem = new KitchenOrderItem(
                kitchenItem?.Id ?? Guid.Empty,
                productName,
                status,
                orderItemProduct.Id.ToString(),
                NormalizeAmount(orderItemProduct.Amount)?.ToString(),
                sizeName)
            {
                SourceCookingItem = kitchenItem,
                KitchenName = orderItemProduct.Kitchen?.Name,
                KitchenId = kitchenItem?.Kitchen?.Id ?? orderItemProduct.Kitchen?.Id
            };
            if (kitchenItem != null)
            {
                orderItem.Comment = kitchenItem.Comment?.Deleted == false ? kitchenItem.Comment.Comment : null;
                orderItem.Deleted = kitchenItem.Deleted;
                orderItem.ServeTime = kitchenItem.ServeTime;
                orderItem.CookingTime = kitchenItem.CookingTime;
                orderItem.EstimatedCookingBeginTime = kitchenItem.EstimatedCookingBeginTime;
                orderItem.ProcessingCompleteTime = kitchenItem.ProcessingCompleteTime;
                orderItem.IsCookingStarted = kitchenItem.IsCookingStarted;
                orderItem.Course = MapCourse(kitchenItem.Course, kitchenName);

                var screenCookingPlaces = screen?.MainItemPredicates?.Where(x => x.ProductionPlace == kitchenItem.Kitchen?.Id).ToList();

                // Unlike the product builder, an empty filtered predicate list skips this block,
                // so the item keeps its default read-only flag.
                if (screenCookingPlaces != null && screenCookingPlaces.Any())
                {
                    var currentKitchenStatus = kitchenItem.ProcessingStatus;
                    var hasWaitStatus = kitchenItem.EstimatedCookingBeginTime.HasValue;
                    var KDSOrderKitchenStatus = currentKitchenStatus.MapToWebKitchenStatusInt(hasWaitStatus);
                    var predicate = screenCookingPlaces.FirstOrDefault(x => (int)x.ShowStatus == KDSOrderKitchenStatus);
                    if (predicate != null)
                    {
                        orderItem.BumpToProcessingStatus = predicate.BumpToStatus?.MapToProcessingStatus();
                        orderItem.BumpToKdsStatus = orderItem.BumpToProcessingStatus != null ? MapKitchenStatusToKds(orderItem.BumpToProcessingStatus.Value, packedStatusOnCookingEnabled) : (KDSItemKitchenStatus?)null;
                        orderItem.IsReadOnly = predicate.BumpToStatus == null;
                        orderItem.IsFinalState = !screenCookingPlaces.Any(x => x.ProductionPlace == kitchenItem.Kitchen?.Id && x.ShowStatus == predicate.BumpToStatus);
                    }
                    else
                    {
                        orderItem.IsReadOnly = true;
                    }

                    if (orderItem.Deleted)
                    {
                        orderItem.IsReadOnly = false;
                    }
                }
            }
            else
            {
                // The item is still returned; the warning names the untrimmed kitchen name.
                PluginContext.Log.Warn($"Empty kitchenItem {kitchenName}");
            }

            return orderItem;
        }

        /// <summary>
        /// Throws on a null modifier. Amount example: amount 4 that is independent of the parent,
        /// with parent amount 2, gives 2; a split item then doubles it to 4. The status stays at
        /// the enum default unless a kitchen modifier is found, and the matched kitchen modifier's
        /// kitchen replaces the order-side kitchen.
        /// </summary>
        private KitchenOrderModifier CreateAssignedModifierKitchenOrderItem(IOrderModifierItem orderItemModifier,
            decimal parentAmount = 0m, bool isSplitted = false, Guid? parentKitchenId = null,
            IKitchenOrder kitchenOrder = null, bool packedStatusOnCookingEnabled = false, KdsScreenDto screen = null, IOrder order = null)
        {
            if (orderItemModifier == null)
                throw new ArgumentNullException(nameof(orderItemModifier));

            // Аналогично фронту: когда AmountIndependentOfParentAmount, делим на число порций основной позиции (parentAmount).
            var amount = orderItemModifier.Amount;
            if (orderItemModifier.AmountIndependentOfParentAmount && parentAmount > 1)
                amount /= parentAmount;
            if (isSplitted)
                amount *= 2;

            var productName = string.IsNullOrWhiteSpace(orderItemModifier.Product.KitchenName)
                ? orderItemModifier.Product.Name?.Trim()
                : orderItemModifier.Product.KitchenName.Trim();

            var kitchenOrderItemModifier = new KitchenOrderModifier(
                orderItemModifier.Id,
                productName.Trim(),
                default(KDSItemKitchenStatus),
                orderItemModifier.Id.ToString(),
                NormalizeAmount(amount)?.ToString())
            {
                Deleted = orderItemModifier.Deleted,
                KitchenName = orderItemModifier.Kitchen?.Name,
                KitchenId = orderItemModifier.Kitchen?.Id
            };

            // The kitchen modifier is matched by its BaseOrderModifierId against this order
            // modifier's id.
            var modifierKitchenItem = FindKitchenOrderModifier(kitchenOrder, orderItemModifier.Id);
            if (modifierKitchenItem != null)
            {
                kitchenOrderItemModifier.SourceModifierItem = modifierKitchenItem;
                kitchenOrderItemModifier.ServeTime = modifierKitchenItem.ServeTime;
                kitchenOrderItemModifier.CookingTime = modifierKitchenItem.CookingTime;
                kitchenOrderItemModifier.EstimatedCookingBeginTime = modifierKitchenItem.EstimatedCookingBeginTime;
                kitchenOrderItemModifier.ProcessingCompleteTime = modifierKitchenItem.ProcessingCompleteTime;

                // The processing status is passed separately, but here it is the kitchen
                // modifier's own status.
                kitchenOrderItemModifier.KitchenStatus = CalculateKitchenModifierStatus(order, modifierKitchenItem,
                    modifierKitchenItem.ProcessingStatus, packedStatusOnCookingEnabled);

                // The kitchen is overwritten only when the kitchen modifier has one, so the
                // order-side kitchen remains as a fallback.
                if (modifierKitchenItem.Kitchen != null)
                {
                    kitchenOrderItemModifier.KitchenId = modifierKitchenItem.Kitchen?.Id;
                    kitchenOrderItemModifier.KitchenName = modifierKitchenItem.Kitchen?.Name;
                }
            }

            // Определяем, является ли модификатор отдельным (паковаться отдельно).
            // IsSeparate модификатора — источник истины. Также отдельным считается модификатор,
            // привязанный к кухне, отличной от родителя.
            var modifierKitchenId = kitchenOrderItemModifier.KitchenId ?? orderItemModifier.Kitchen?.Id;
            // A modifier in a kitchen other than the parent's counts as separate even when its own
            // flag is false; a missing id on either side leaves only the modifier's own flag
            // deciding.
            kitchenOrderItemModifier.IsSeparate = orderItemModifier.IsSeparate ||
                (parentKitchenId.HasValue && modifierKitchenId.HasValue &&
                 parentKitchenId.Value != modifierKitchenId.Value);

            // Для отделяемых модификаторов вычисляем readonly на основе статуса модификатора и предикатов экрана
            if (kitchenOrderItemModifier.IsSeparate && modifierKitchenItem != null && screen != null)
            {
                // Needs a matched kitchen modifier, since its kitchen and processing status drive
                // the predicate match.
                var screenCookingPlaces = screen.MainItemPredicates?.Where(x => x.ProductionPlace == modifierKitchenItem.Kitchen?.Id).ToList();
                if (screenCookingPlaces != null && screenCookingPlaces.Any())
                {
                    var currentKitchenStatus = modifierKitchenItem.ProcessingStatus;
                    var hasWaitStatus = modifierKitchenItem.EstimatedCookingBeginTime.HasValue;
                    var kdsStatus = currentKitchenStatus.MapToWebKitchenStatusInt(hasWaitStatus);
                    var predicate = screenCookingPlaces.FirstOrDefault(x => (int)x.ShowStatus == kdsStatus);
                    if (predicate != null)
                    {
                        // As for items: a missing bump target locks the modifier, and final means
                        // no predicate on this kitchen shows the bump target.
                        kitchenOrderItemModifier.IsReadOnly = predicate.BumpToStatus == null;
                        kitchenOrderItemModifier.IsFinalState = !screenCookingPlaces.Any(x =>
                            x.ProductionPlace == modifierKitchenItem.Kitchen?.Id && x.ShowStatus == predicate.BumpToStatus);
                    }
                    else
                    {
                        // A status not shown by this kitchen's predicates locks the modifier.
                        kitchenOrderItemModifier.IsReadOnly = true;
                    }

                    // Uses the order modifier's deleted flag, not the kitchen modifier's, to force
                    // it editable.
                    if (orderItemModifier.Deleted)
                    {
                        kitchenOrderItemModifier.IsReadOnly = false;
                    }
                }
            }

            return kitchenOrderItemModifier;
        }

        /// <summary>
        /// Searches every kitchen item for a modifier whose BaseOrderModifierId equals the id. For
        /// product items it checks their modifiers; for compound items it checks primary, then
        /// secondary component, then common modifiers. The first match wins. A Guid.Empty id or a
        /// missing item list returns null.
        /// </summary>
        private static IKitchenOrderModifierItem FindKitchenOrderModifier(IKitchenOrder kitchenOrder, Guid modifierId)
        {
            if (kitchenOrder?.Items == null || modifierId == Guid.Empty)
                return null;

            foreach (var item in kitchenOrder.Items)
            {
                if (item is IKitchenOrderProductItem productItem)
                {
                    var modifier = FindKitchenModifier(productItem.Modifiers, modifierId);
                    if (modifier != null)
                        return modifier;
                }
                else if (item is IKitchenOrderCompoundItem compoundItem)
                {
                    var modifier = FindKitchenModifier(compoundItem.PrimaryComponent?.Modifiers, modifierId);
                    if (modifier != null)
                        return modifier;
                    modifier = FindKitchenModifier(compoundItem.SecondaryComponent?.Modifiers, modifierId);
                    if (modifier != null)
                        return modifier;
                    modifier = FindKitchenModifier(compoundItem.CommonModifiers, modifierId);
                    if (modifier != null)
                        return modifier;
                }
            }

            return null;
        }

        /// <summary>
        /// A null list gives null, so missing components can be passed straight in.
        /// </summary>
        private static IKitchenOrderModifierItem FindKitchenModifier(IEnumerable<IKitchenOrderModifierItem> modifiers, Guid modifierId)
        {
            if (modifiers == null)
                return null;

            return modifiers.FirstOrDefault(m => m.BaseOrderModifierId == modifierId);
        }

        /// <summary>
        /// Throws on a null modifier. The name prefers KitchenName; if both names are missing it
        /// stays null, with no "Unknown" fallback. The deleted argument is passed through; the only
        /// caller here passes true.
        /// </summary>
        private static KitchenOrderModifier CreateDeletedModifierKitchenOrderItem(IFixedChildModifier zeroAmountModifier, bool deleted = false)
        {
            if (zeroAmountModifier == null)
                throw new ArgumentNullException(nameof(zeroAmountModifier));

            var productName = string.IsNullOrWhiteSpace(zeroAmountModifier.Product.KitchenName)
                ? zeroAmountModifier.Product.Name?.Trim()
                : zeroAmountModifier.Product.KitchenName.Trim();

            return new KitchenOrderModifier(
                Guid.Empty,
                productName,
                KDSItemKitchenStatus.Unknown,
                string.Empty,
                string.Empty,
                "0",
                deleted);
        }
        
        /// <summary>
        /// Negative amounts become null, and callers then get null text through ?.ToString(); zero
        /// and positive amounts pass unchanged, for example -1 gives null and 0 gives "0".
        /// </summary>
        private static decimal? NormalizeAmount(decimal amount) => amount < decimal.Zero ? (decimal?)null : amount;

        // Отображение статуса с учетом функционала упаковки в блюде
        private static KDSItemKitchenStatus MapKitchenStatusToKds(KitchenOrderItemProcessingStatus kitchenOrderStatus,
            bool packedStatusOnCookingEnabled)
        {
            // The packed flag shifts three mappings one step: Idle gives Waiting instead of
            // ReadyToCook, Processing4 gives Processed instead of Processing4, and Processed gives
            // Packed instead of Processed. Processing1 to Processing3 and Served map the same
            // either way. Unlisted values log a warning and give Unknown.
            switch (kitchenOrderStatus)
            {
                case KitchenOrderItemProcessingStatus.Idle:
                    return packedStatusOnCookingEnabled
                        ? KDSItemKitchenStatus.Waiting
                        : KDSItemKitchenStatus.ReadyToCook;
                case KitchenOrderItemProcessingStatus.Processing1:
                    return KDSItemKitchenStatus.Processing1;
                case KitchenOrderItemProcessingStatus.Processing2:
                    return KDSItemKitchenStatus.Processing2;
                case KitchenOrderItemProcessingStatus.Processing3:
                    return KDSItemKitchenStatus.Processing3;
                case KitchenOrderItemProcessingStatus.Processing4:
                    return packedStatusOnCookingEnabled
                        ? KDSItemKitchenStatus.Processed
                        : KDSItemKitchenStatus.Processing4;
                case KitchenOrderItemProcessingStatus.Processed:
                    return packedStatusOnCookingEnabled
                        ? KDSItemKitchenStatus.Packed
                        : KDSItemKitchenStatus.Processed;
                case KitchenOrderItemProcessingStatus.Served:
                    return KDSItemKitchenStatus.Served;
                default:
                    PluginContext.Log.Warn($"Unknown KitchenOrderItemProcessingStatus: {kitchenOrderStatus}");
                    return KDSItemKitchenStatus.Unknown;
            }
        }

        //Используется только для расчета статуса заказа в дереве заказов, KDSv2
        private static KDSOrderKitchenStatus
            CalculateOrderKitchenStatus(IOrder order, KitchenOrder resultOrder)
        {
            // Same priority chain as CalculateOrderKitchenStatusFromItems, with two differences: a
            // deleted base order is Cancelled before any item is looked at, and the Unknown case
            // is logged as an error.
            if (order?.Status == OrderStatus.Deleted)
                return KDSOrderKitchenStatus.Cancelled;

            // The model must not be null here, since its Items are read directly.
            if (resultOrder.Items == null)
                return KDSOrderKitchenStatus.New;

            var allItems = resultOrder.Items
                .Where(item => item != null && !item.Deleted)
                .ToList();

            if (!allItems.Any())
            {
                if (resultOrder.Items.Any(item => item != null && item.Deleted))
                    return KDSOrderKitchenStatus.Cancelled;
                return KDSOrderKitchenStatus.New;
            }

            // Same exclusion rule as in the item-only roll-up: the item's own status is left out,
            // but its modifiers still count.
            static bool IsGroupModifierUnderSeparateItem(KitchenOrderItem item)
            {
                return item.IsSeparate && item.UnfilteredSeparateModifiers != null;
            }

            var itemStatuses = allItems
                .Where(item => !IsGroupModifierUnderSeparateItem(item))
                .Select(item => item.KitchenStatus)
                .ToList();

            var modifierStatuses = allItems
                .SelectMany(item => item.Modifiers
                    .Where(m => m != null && !m.Deleted))
                .Select(m => m.KitchenStatus)
                .ToList();

            itemStatuses.AddRange(modifierStatuses);

            // Все позиции подлежат выдаче - определяем как Served
            if (itemStatuses.All(status => status == KDSItemKitchenStatus.Served))
                return KDSOrderKitchenStatus.Served;

            // Упакованные позиции - если все упакованные или выданные, то весь заказ упакован
            if (itemStatuses.Any(status => status == KDSItemKitchenStatus.Packed))
            {
                // Packed is returned only when every status is Packed or Served; any earlier
                // status lets the check fall through.
                if (itemStatuses.All(status =>
                        status == KDSItemKitchenStatus.Packed || status == KDSItemKitchenStatus.Served))
                    return KDSOrderKitchenStatus.Packed;
            }

            // Приготовленные позиции - если все приготовленные, упакованные или выданные, то весь заказ приготовлен
            if (itemStatuses.Any(status => status == KDSItemKitchenStatus.Processed))
            {
                // Every status must be Processed, Packed or Served; one Waiting item makes the
                // order skip this and end later as New.
                if (itemStatuses.All(status => status == KDSItemKitchenStatus.Processed ||
                                               status == KDSItemKitchenStatus.Packed ||
                                               status == KDSItemKitchenStatus.Served))
                    return KDSOrderKitchenStatus.Processed;
            }

            // Готовятся
            if (itemStatuses.Any(status => status == KDSItemKitchenStatus.Processing1
                                           || status == KDSItemKitchenStatus.Processing2
                                           || status == KDSItemKitchenStatus.Processing3
                                           || status == KDSItemKitchenStatus.Processing4))
                return KDSOrderKitchenStatus.Processing;

            // Пора готовить
            if (itemStatuses.Any(status => status == KDSItemKitchenStatus.ReadyToCook))
                return KDSOrderKitchenStatus.ReadyToCook;
            
            // Заказы без времени приготовления
            if (itemStatuses.Any(status => status == KDSItemKitchenStatus.Waiting))
                return KDSOrderKitchenStatus.New;

            // Если все отменены, считаем, что заказ Отменен
            if (itemStatuses.All(status => status == KDSItemKitchenStatus.Cancelled))
                return KDSOrderKitchenStatus.Cancelled;

            // Any Cancelled-only set has already returned above, so the chain ends here with
            // Unknown.
            if (itemStatuses.Where(s => s != KDSItemKitchenStatus.Cancelled).ToList().Any() == false)
                return KDSOrderKitchenStatus.Cancelled;

            // Add detailed logging for unknown status case
            var statusSummary = string.Join(", ", itemStatuses.GroupBy(s => s).Select(g => $"{g.Key}={g.Count()}"));
            // The log lists each status with its count, for example "Cancelled=1, Unknown=2", to
            // show why no rule matched.
            PluginContext.Log.Error($"Unable to determine kitchen order status. Order ID: {order?.Id}, Items count: {allItems.Count}, Statuses: [{statusSummary}]");

            return KDSOrderKitchenStatus.Unknown;
        }

        //Используется только для пищевой логики позиций, KDSv2 и KDSv3
        private static KDSItemKitchenStatus CalculateKitchenItemStatus(IOrder order,
            IKitchenOrderCookingItem kitchenItem, bool packedStatusOnCookingEnabled)
        {
            // The order must not be null. A deleted order or deleted kitchen item gives Cancelled
            // before the processing status is read.
            if (order.Status == OrderStatus.Deleted || kitchenItem?.Deleted == true)
                return KDSItemKitchenStatus.Cancelled;

            // With a kitchen item, Idle splits on the estimated cooking start and other statuses
            // use the packed-aware mapping.
            if (kitchenItem != null)
            {
                if (kitchenItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle &&
                    kitchenItem.EstimatedCookingBeginTime != null)
                    return KDSItemKitchenStatus.ReadyToCook;
                if (kitchenItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle &&
                    kitchenItem.EstimatedCookingBeginTime == null)
                    return KDSItemKitchenStatus.Waiting;
                return MapKitchenStatusToKds(kitchenItem.ProcessingStatus, packedStatusOnCookingEnabled);
            }

            // Without kitchen data the order status decides: Closed gives Served, Bill gives
            // Processing1, and any other status gives Waiting.
            if (order.Status == OrderStatus.Closed)
                return KDSItemKitchenStatus.Served;

            if (order.Status == OrderStatus.Bill)
                return KDSItemKitchenStatus.Processing1;

            return KDSItemKitchenStatus.Waiting;
        }

        //Используется только для пищевой логики позиций, KDSv2 и KDSv3
        private static KDSItemKitchenStatus CalculateKitchenModifierStatus(IOrder order,
            IKitchenOrderModifierItem modifierKitchenItem, KitchenOrderItemProcessingStatus status,
            bool packedStatusOnCookingEnabled)
        {
            // Mirrors the item rule, but takes the processing status as a separate argument. The
            // order must not be null, and a deleted order or deleted kitchen modifier gives
            // Cancelled.
            if (order.Status == OrderStatus.Deleted || modifierKitchenItem?.Deleted == true)
                return KDSItemKitchenStatus.Cancelled;

            if (modifierKitchenItem != null)
            {
                if (status == KitchenOrderItemProcessingStatus.Idle)
                {
                    if (modifierKitchenItem.EstimatedCookingBeginTime == null)
                        return KDSItemKitchenStatus.Waiting;
                    return KDSItemKitchenStatus.ReadyToCook;
                }

                return MapKitchenStatusToKds(status, packedStatusOnCookingEnabled);
            }

            // Without a kitchen modifier, the modifier falls back to the order status in the same
            // way as items.
            if (order.Status == OrderStatus.Closed)
                return KDSItemKitchenStatus.Served;

            if (order.Status == OrderStatus.Bill)
                return KDSItemKitchenStatus.Processing1;

            return KDSItemKitchenStatus.Waiting;
        }
        
        /// <summary>
        /// Keeps course values from -1 to 20 inclusive and turns any other value into null with a
        /// warning naming the item; for example 21 or -2 give null.
        /// </summary>
        private static int? MapCourse(OrderItemCourse course, string itemName)
        {
            var courseValue = (int)course;

            if (courseValue >= -1 && courseValue <= 20)
                return courseValue;

            PluginContext.Log.Warn($"Item '{itemName}' has invalid Course value: {courseValue}. Expected -1..20. Setting Course to null.");
            return null;
        }
    }
}
