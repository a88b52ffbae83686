/*
 * Handles kitchen screen requests to bump a cooking item or a separate modifier to its next
 * processing status, and checks whether an order that is not fully paid should block a bump.
 * BumpItem and BumpModifier both look up the order in the screen update service's per-screen cache
 * first, then fall back to the kitchen order from PluginContext.Operations. They then take the
 * screen's settings, or the first configured screen, and choose the first predicate matching the
 * entry's production place and current display status. That predicate's BumpToStatus gives the new
 * processing status. Deleted entries are not changed: the bump is recorded in item-bump storage
 * and the screen is refreshed. FindKitchenOrderModifier walks the kitchen order to find a modifier
 * and its parent when the cached screen data lacks them.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public partial class FrontEventService {
        private readonly IOrderBumpStorageManager _orderBumpStorage;
        private readonly IItemBumpStorageManager _itemBumpStorage;
        private readonly IScreenUpdateService _screenUpdateService;
        private readonly ISettingsService _settingsService;
        private readonly IRestaurantCacheService _restaurantCache;
        private readonly VirtualStatusService _virtualStatusService;
        private readonly IStatusMappingService _statusMapper;

        public FrontEventService(
            IOrderBumpStorageManager bumpStorage,
            IItemBumpStorageManager itemStorage,
            IScreenUpdateService screenUpdateService,
            ISettingsService settingsService,
            IRestaurantCacheService restaurantCache,
            VirtualStatusService virtualStatusService,
            IStatusMappingService statusMapper) {
            _orderBumpStorage = bumpStorage;
            _itemBumpStorage = itemStorage;
            _screenUpdateService = screenUpdateService;
            _settingsService = settingsService;
            _restaurantCache = restaurantCache;
            _virtualStatusService = virtualStatusService;
            // Only the status mapper is rejected when null. The other dependencies are stored as
            // passed, so a null one fails only where it is first used.
            _statusMapper = statusMapper ?? throw new ArgumentNullException(nameof(statusMapper));
        }

        // Проверка оплаты заказа
        public string GetBumpBlockReason(Guid orderId, string screenCode) {
            // Returns null when the bump may go ahead and a message when it must be blocked. Null
            // also covers an unknown kitchen order, one with no linked base order, a missing base
            // order, and any exception, so this check only blocks on a confirmed underpayment.
            try {
                var settings = _settingsService.GetCached();
                // If no screen has this code, the first configured screen's setting applies
                // instead.
                var screenEntry = settings?.Screens?.FirstOrDefault(x => x.Code == screenCode)
                               ?? _settingsService.GetCached()?
                                  .Screens?.FirstOrDefault();
                // Only an explicit true skips the payment check; false, or no screen at all, goes
                // on to compare sums.
                if (screenEntry?.BumpUnpaidOrders == true) return null;

                var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                // An empty BaseOrderId means there is no linked order to check, which is treated
                // as not blocked.
                if (kitchenOrder == null || kitchenOrder.BaseOrderId == Guid.Empty) return null;

                var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                if (baseOrder == null) return null;

                // For example, paid=40 and total=50 gives a block message, while paid=50 and
                // total=50, or any overpayment, returns null.
                if (baseOrder.ProcessedPaymentsSum >= baseOrder.ResultSum) return null;

                return $"Order #{kitchenOrder.Number} is not fully paid " +
                       $"(paid={baseOrder.ProcessedPaymentsSum}, total={baseOrder.ResultSum})";
            }
            catch (Exception ex) {
                // Errors are logged only as a warning, and the null return lets the bump proceed.
                PluginContext.Log.Warn($"GetBumpBlockReason error for order {orderId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Exceptions never reach the caller: the inner catch rethrows after logging, and the outer
        /// catch logs again and swallows the error. Every early exit is reported only through the
        /// log.
        /// </summary>
        public void BumpItem(Guid orderId, Guid itemId, string screenCode) {
            try {
                // If the screen code is not cached, webKdsScreen and order stay null. The kitchen
                // order can still be found through Operations, but item is then null and the bump
                // is skipped at the served/missing check below.
                var screen = _screenUpdateService.CachedOrders.TryGetValue(screenCode, out var webKdsScreen);
                var order = webKdsScreen?.Orders?.FirstOrDefault(x => x.Id == orderId);
                var kitchenOrder = order?.SourceKitchenOrder ?? PluginContext.Operations.TryGetKitchenOrderById(orderId);
                PluginContext.Log.Info($"Bump item {itemId} {kitchenOrder?.Number ?? order?.Number} from screen {screenCode}");

                if (kitchenOrder == null) {
                    PluginContext.Log.Warn($"Bump: kitchenOrder is not found {orderId}");
                    return;
                }

                var item = order?.Items?.FirstOrDefault(x => x.Id == itemId);
                var sourceItem = item?.SourceCookingItem;

                // A deleted item gets no status change. The bump is stored with the current local
                // time and the screen is redrawn, so the entry can be cleared from the display.
                if (sourceItem != null && sourceItem.Deleted) {
                    PluginContext.Log.Info($"Deleted OK {kitchenOrder.Number}");
                    _itemBumpStorage.AddData(new BumpItemRecord {
                        OrderId = orderId,
                        ItemId = itemId,
                        ScreenCode = screenCode,
                        DateTime = DateTime.Now
                    });

                    _screenUpdateService.UpdateScreen(nameof(BumpItem), kitchenOrder.Id, screenCode);
                    return;
                }

                // Served is treated as final. A missing source item is also skipped here, which
                // includes every case where the screen cache lacked the order or item.
                if (sourceItem == null || sourceItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Served) {
                    PluginContext.Log.Warn($"Skip bump. Deleted: {sourceItem?.Deleted ?? item?.Deleted}. ProcessingStatus:{sourceItem?.ProcessingStatus}");
                    return;
                }

                // Captured before any change so the log line and the display-status mapping use
                // the status the item had when the bump arrived.
                var originalKitchenOrderItemStatus = sourceItem.ProcessingStatus;

                var kDSSettings = _settingsService.GetCached();
                // Same fallback as the payment check: an unknown screen code uses the first
                // configured screen.
                var screenVM = kDSSettings?.Screens?.FirstOrDefault(x => x.Code == screenCode) ?? kDSSettings?.Screens?.FirstOrDefault();
                var mainItemPredicates = screenVM?.MainItemPredicates;

                if (mainItemPredicates != null) {
                    // Turns the processing status, plus whether an estimated cooking start time is
                    // set, into the integer display status. That integer is compared with each
                    // predicate's ShowStatus below.
                    var KDSOrderKitchenStatus = originalKitchenOrderItemStatus.MapToWebKitchenStatusInt(sourceItem.EstimatedCookingBeginTime.HasValue);
                    // The first predicate in list order wins. If the item has no kitchen, the
                    // production place is compared against null.
                    var predicate = mainItemPredicates.FirstOrDefault(x => x.ProductionPlace == sourceItem.Kitchen?.Id && (int)x.ShowStatus == KDSOrderKitchenStatus);

                    if (predicate != null) {
                        try {
                            // A matching predicate without a target changes nothing, yet still
                            // returns at the end of this block without the final "finished" log.
                            if (predicate.BumpToStatus != null) {
                                var targetProcessingStatus = predicate.BumpToStatus.Value.MapToProcessingStatus();

                                PluginContext.Log.Info($"Start bump {sourceItem.Id} from {KDSOrderKitchenStatus}({originalKitchenOrderItemStatus}) to {targetProcessingStatus}({predicate.BumpToStatus.Value})");
                                // The cooking item is changed on its own. Its separate modifiers
                                // are handled in the calls that follow.
                                PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, new List<IKitchenOrderCookingItem> { sourceItem }, new List<IKitchenOrderModifierItem>(), targetProcessingStatus);

                                // Separate modifiers that are also in the item's visible Modifiers
                                // list are handed to BumpSeparateModifierByPredicate, together
                                // with this screen's predicates.
                                if (item.UnfilteredSeparateModifiers != null) {
                                    foreach (var modifier in item.UnfilteredSeparateModifiers) {
                                        if (item.Modifiers.Contains(modifier)) {
                                            BumpSeparateModifierByPredicate(kitchenOrder, modifier, mainItemPredicates);
                                        }
                                    }

                                    // The remaining separate modifiers are grouped by their
                                    // current status. There is one call per distinct status, and
                                    // each group's own key is passed as the status.
                                    foreach (var groupedModifier in item.UnfilteredSeparateModifiers
                                            .Where(modifier => !item.Modifiers.Contains(modifier))
                                            .GroupBy(modifier => modifier.ProcessingStatus)) {
                                        PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                            kitchenOrder: kitchenOrder,
                                            items: new List<IKitchenOrderCookingItem>(),
                                            modifierItems: groupedModifier.Select(x => x.SourceModifierItem).ToList(),
                                            status: groupedModifier.Key);
                                    }
                                }

                                PluginContext.Log.Info($"Bump order {sourceItem.Id} finished with predicate setting");
                            }
                        }
                        catch (Exception ex) {
                            PluginContext.Log.Error($"Bump item ERROR! {sourceItem.Id} {kitchenOrder.Number}, message: {ex.Message}");
                            // Rethrowing sends the error to the outer catch, so the failure is
                            // logged twice and then swallowed.
                            throw;
                        }
                        return;
                    }
                    else {
                        // With no matching predicate, control falls through to the "finished" log
                        // and no status is changed.
                        PluginContext.Log.Warn($"Predicate is not found for item {kitchenOrder.Number} ProductionPlace: {sourceItem.Kitchen?.Id} WebKitchenStatus: {(WebKitchenStatus)KDSOrderKitchenStatus}");
                    }
                }
                else {
                    PluginContext.Log.Warn("mainItemPredicates is empty");
                }

                PluginContext.Log.Info($"Bump {kitchenOrder.Number} finished");
            }
            catch (Exception ex) {
                PluginContext.Log.Error("Error while bumping", ex);
            }
        }

        /// <summary>
        /// Bumps one separate modifier by the same predicate rules as BumpItem. Unlike BumpItem, it
        /// returns straight away when the screen has no predicate list, and it gives up if the
        /// modifier cannot be found in either the cache or the kitchen order.
        /// </summary>
        public void BumpModifier(Guid orderId, Guid modifierId, string screenCode) {
            try {
                var screen = _screenUpdateService.CachedOrders.TryGetValue(screenCode, out var webKdsScreen);
                var order = webKdsScreen?.Orders?.FirstOrDefault(x => x.Id == orderId);
                var kitchenOrder = order?.SourceKitchenOrder ?? PluginContext.Operations.TryGetKitchenOrderById(orderId);

                PluginContext.Log.Info($"Bump modifier {modifierId} {order?.Number ?? kitchenOrder?.Number} from screen {screenCode}");

                if (kitchenOrder == null) {
                    PluginContext.Log.Warn($"BumpModifier: kitchenOrder is not found {orderId}");
                    return;
                }

                // Searches the modifiers of every cached item on this screen, skipping null items,
                // null lists and null modifiers.
                var uiModifier = order?.Items?
                    .Where(i => i?.Modifiers != null)
                    .SelectMany(i => i.Modifiers)
                    .FirstOrDefault(m => m != null && m.Id == modifierId);

                // Only a modifier found in the cache and flagged as not separate is refused. One
                // missing from the cache goes on to the kitchen-order search.
                if (uiModifier != null && !uiModifier.IsSeparate) {
                    PluginContext.Log.Warn($"BumpModifier: modifier {modifierId} is not marked as separate. Skip bump.");
                    return;
                }

                // The parent is the first cached item whose modifiers contain this id. It is used
                // later to start the parent's cooking.
                var parentItem = order?.Items?
                    .FirstOrDefault(i => i?.Modifiers != null && i.Modifiers.Any(m => m != null && m.Id == modifierId));
                var parentCookingItem = parentItem?.SourceCookingItem;

                var sourceModifier = uiModifier?.SourceModifierItem;
                // The fallback matches by BaseOrderModifierId in the kitchen order. Its parent is
                // used only if the cache gave none.
                if (sourceModifier == null) {
                    sourceModifier = FindKitchenOrderModifier(kitchenOrder, modifierId, out var resolvedParentCookingItem);
                    if (sourceModifier == null) {
                        PluginContext.Log.Warn($"BumpModifier: source modifier {modifierId} not found in kitchen order {kitchenOrder.Number}");
                        return;
                    }
                    parentCookingItem ??= resolvedParentCookingItem;
                }
                else if (parentCookingItem == null) {
                    // The cache gave the modifier but no parent cooking item. The call is made
                    // only to fill parentCookingItem, and its return value is discarded.
                    FindKitchenOrderModifier(kitchenOrder, modifierId, out parentCookingItem);
                }

                // Either deletion flag is enough. The modifier id is stored in the record's ItemId
                // field, using the same storage as item bumps.
                if (sourceModifier.Deleted || uiModifier?.Deleted == true) {
                    PluginContext.Log.Info($"Deleted modifier OK {kitchenOrder.Number}");
                    _itemBumpStorage.AddData(new BumpItemRecord {
                        OrderId = orderId,
                        ItemId = modifierId,
                        ScreenCode = screenCode,
                        DateTime = DateTime.Now
                    });

                    _screenUpdateService.UpdateScreen(nameof(BumpModifier), kitchenOrder.Id, screenCode);
                    return;
                }

                // Check existing modifier state directly from source modifier.
                if (sourceModifier.ProcessingStatus == KitchenOrderItemProcessingStatus.Served) {
                    PluginContext.Log.Warn($"BumpModifier: modifier {modifierId} already served for order {kitchenOrder.Number}");
                    return;
                }
                
                // The same screen lookup as in BumpItem, including the fallback to the first
                // screen.
                var kDSSettings = _settingsService.GetCached();
                var screenVM = kDSSettings?.Screens?.FirstOrDefault(x => x.Code == screenCode) ?? kDSSettings?.Screens?.FirstOrDefault();
                var mainItemPredicates = screenVM?.MainItemPredicates;

                if (mainItemPredicates == null) {
                    PluginContext.Log.Warn("BumpModifier: mainItemPredicates is empty");
                    return;
                }
                
                // The same status mapping as for items, but using the modifier's own status, start
                // time and kitchen.
                var KDSOrderKitchenStatus = sourceModifier.ProcessingStatus
                    .MapToWebKitchenStatusInt(sourceModifier.EstimatedCookingBeginTime.HasValue);
                PluginContext.Log.Info($"BumpModifier: Looking for predicate - ProcessingStatus: {sourceModifier.ProcessingStatus}, " +
                    $"WebKitchenStatus: {(WebKitchenStatus)KDSOrderKitchenStatus}, ProductionPlace: {sourceModifier.Kitchen?.Id}");
                var predicate = mainItemPredicates.FirstOrDefault(x =>
                    x.ProductionPlace == sourceModifier.Kitchen?.Id && (int)x.ShowStatus == KDSOrderKitchenStatus);

                if (predicate == null) {
                    PluginContext.Log.Warn($"BumpModifier: predicate is not found for modifier {modifierId} " +
                                           $"ProductionPlace: {sourceModifier.Kitchen?.Id} WebKitchenStatus: {(WebKitchenStatus)KDSOrderKitchenStatus}");
                    return;
                }

                if (predicate.BumpToStatus == null) {
                    PluginContext.Log.Warn($"BumpModifier: predicate for modifier {modifierId} has no bump target");
                    return;
                }

                var targetProcessingStatus = predicate.BumpToStatus.Value.MapToProcessingStatus();

                try {
                    // Runs before the modifier change. If it throws, the modifier keeps its status
                    // and the error goes through both catch blocks.
                    StartParentCookingIfNeeded(kitchenOrder, parentCookingItem, modifierId);

                    PluginContext.Log.Info($"Start bump modifier {modifierId} from {KDSOrderKitchenStatus}({sourceModifier.ProcessingStatus}) to {targetProcessingStatus}({predicate.BumpToStatus.Value})");
                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, new List<IKitchenOrderCookingItem>(), new List<IKitchenOrderModifierItem> { sourceModifier }, targetProcessingStatus);
                    PluginContext.Log.Info($"Bump modifier {modifierId} finished");
                }
                catch (Exception ex) {
                    PluginContext.Log.Error($"Bump modifier ERROR! {modifierId} {kitchenOrder.Number}, message: {ex.Message}");
                    // As in BumpItem, the rethrown error is logged again by the outer catch and
                    // not passed on.
                    throw;
                }
            }
            catch (Exception ex) {
                PluginContext.Log.Error("Error while bumping modifier", ex);
            }
        }

        /// <summary>
        /// Finds the first modifier whose BaseOrderModifierId equals modifierId. It searches item
        /// by item: a product item's modifiers, then a compound item's common modifiers, then its
        /// primary component's, then its secondary component's. Items of neither type are skipped.
        /// An empty id or a missing item list returns null with a null parent.
        /// </summary>
        private static IKitchenOrderModifierItem FindKitchenOrderModifier(IKitchenOrder kitchenOrder, Guid modifierId, out IKitchenOrderCookingItem parentCookingItem) {
            parentCookingItem = null;
            if (kitchenOrder?.Items == null || modifierId == Guid.Empty) {
                return null;
            }

            foreach (var cookingItem in kitchenOrder.Items) {
                if (cookingItem is IKitchenOrderProductItem productItem) {
                    var productModifier = FindKitchenModifier(productItem.Modifiers, modifierId);
                    if (productModifier == null) {
                        continue;
                    }
                    parentCookingItem = productItem;
                    return productModifier;
                }

                if (cookingItem is IKitchenOrderCompoundItem compoundItem) {
                    var commonModifier = FindKitchenModifier(compoundItem.CommonModifiers, modifierId);
                    if (commonModifier != null) {
                        parentCookingItem = compoundItem;
                        return commonModifier;
                    }

                    var primaryModifier = FindKitchenModifier(compoundItem.PrimaryComponent?.Modifiers, modifierId);
                    if (primaryModifier != null) {
                        // A component that is not itself a cooking item leaves the compound item
                        // as the parent. For example, a match in a non-cooking primary component
                        // reports the compound item.
                        parentCookingItem = compoundItem.PrimaryComponent as IKitchenOrderCookingItem ?? compoundItem;
                        return primaryModifier;
                    }

                    var secondaryModifier = FindKitchenModifier(compoundItem.SecondaryComponent?.Modifiers, modifierId);
                    if (secondaryModifier != null) {
                        parentCookingItem = compoundItem.SecondaryComponent as IKitchenOrderCookingItem ?? compoundItem;
                        return secondaryModifier;
                    }
                }
            }

            return null;
        }

        private static IKitchenOrderModifierItem FindKitchenModifier(IEnumerable<IKitchenOrderModifierItem> modifiers, Guid modifierId) {
            if (modifiers == null) {
                return null;
            }
            // A null list gives null, so a compound item without a component is searched safely.
            return modifiers.FirstOrDefault(m => m.BaseOrderModifierId == modifierId);
        }
    }
}
