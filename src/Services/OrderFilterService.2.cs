/*
 * Filters kitchen orders against a screen's filter settings and returns the orders to show. Apply
 * checks each order for empty items, order type, queue configuration and source. When kitchen
 * statuses are configured, it prunes the order's items and separate modifiers to those whose
 * mapped web status and kitchen are allowed. Item and modifier matching share one mapping from KDS
 * statuses to web statuses, and a cancelled entry is mapped from its source cooking item or its
 * timestamps. Items and modifiers are reassigned on the orders passed in, so callers see the
 * pruned lists afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Extensions;

namespace Brarovo.Front.Api.WebKDS.Services;

/// <summary>
/// Filters orders by type, queue, source, and kitchen item statuses.
/// </summary>
public sealed class OrderFilterService : IOrderFilterService
{
    /// <summary>
    /// Each check runs only while include is still true, so an excluded order is logged once, with
    /// the first reason found. The optional screen supplies only the code for log lines and the set
    /// of allowed kitchens.
    /// </summary>
    public IEnumerable<KitchenOrder> Apply(
        IEnumerable<KitchenOrder> orders,
        ScreenFilterSettings filter,
        Func<KitchenOrder, string> getQueueCode,
        Func<KitchenOrder, string> getOrderTypeName,
        Func<KitchenOrder, string> getOrderSource,
        bool displayEmptyOrdersFallback,
        KdsScreenDto screen = null)
    {
        // A null sequence yields an empty result rather than an exception.
        if (orders == null)
        {
            PluginContext.Log.Warn("Apply: orders=null");
            return Enumerable.Empty<KitchenOrder>();
        }

        // With no settings to filter by, the input sequence is returned as given, with no items
        // pruned.
        if (filter == null)
        {
            PluginContext.Log.Warn("Apply: filter=null");
            return orders;
        }

        // The set stays null when there is no screen or no predicates, and then every item passes
        // the kitchen check. An empty set, for example when every predicate has Guid.Empty, lets
        // only items without a KitchenId pass.
        var allowedKitchenIds = screen?.MainItemPredicates is not null
            ? screen.MainItemPredicates.Select(p => p.ProductionPlace).Where(id => id != Guid.Empty).ToHashSet()
            : null;

        var result = new List<KitchenOrder>();
        string screenCode = screen?.Code ?? "unknown";

        foreach (var order in orders)
        {
            var include = true;

            // Only a null Items list counts as empty here, and only when neither the screen
            // setting nor the caller's fallback allows empty orders. An empty array passes and is
            // judged by the status step below.
            if (!filter.ShowEmptyOrders && !displayEmptyOrdersFallback && (order.Items is null))
            {
                PluginContext.Log.Info($"Order {order.Number} excluded: empty items, screen={screenCode}");
                include = false;
            }

            if (include && filter.AllowedOrderTypeNames.Count > 0)
            {
                // Without a resolver, the order's service type is used. A null or empty name is
                // excluded whenever types are configured, and the sets that ScreenFilterSettings
                // creates compare case-insensitively.
                var otn = getOrderTypeName != null ? getOrderTypeName.Invoke(order) : order.OrderServiceType;
                if (string.IsNullOrEmpty(otn) || !filter.AllowedOrderTypeNames.Contains(otn))
                {
                    PluginContext.Log.Info($"Order {order.Number} excluded: orderTypeName={otn}, screen={screenCode}");
                    include = false;
                }
            }

            // A screen that names queues whose guids resolved to no codes excludes every order,
            // instead of showing all orders as it would with no queue filter.
            if (include && filter.HasQueueGuidFilter && filter.AllowedQueueCodes.Count == 0)
            {
                PluginContext.Log.Info(
                    $"Order {order.Number} excluded: screen has queuesGuids configured but no valid queue codes resolved, screen={screenCode}");
                include = false;
            }

            if (include && filter.AllowedOrderSources.Count > 0)
            {
                // With no source resolver the source is null, so every order is excluded once
                // sources are configured.
                var src = getOrderSource != null ? getOrderSource.Invoke(order) : null;
                if (string.IsNullOrEmpty(src) || !filter.AllowedOrderSources.Contains(src))
                {
                    PluginContext.Log.Info($"Order {order.Number} excluded: source={src}, screen={screenCode}");
                    include = false;
                }

            }

            if (include && filter.AllowedKitchenStatuses.Count > 0)
            {
                // A null list becomes an empty array first, so the modifier loop and the length
                // check below never see null.
                order.Items = (order.Items ?? Array.Empty<KitchenOrderItem>())
                    .Where(item => ItemMatchesAllowedStatuses(item, filter.AllowedKitchenStatuses, allowedKitchenIds))
                    .ToArray();

                foreach (var item in order.Items.Where(x => x?.Modifiers is not null))
                {
                    // Non-separate modifiers are always kept, and separate ones stay only if their
                    // own status and kitchen are allowed. This runs after item matching, so
                    // UnfilteredSeparateModifiers already holds the full separate list.
                    item.Modifiers = item.Modifiers
                        .Where(modifier => modifier is not null &&
                                           (!modifier.IsSeparate || ModifierMatchesAllowedStatuses(modifier, filter.AllowedKitchenStatuses, allowedKitchenIds)))
                        .ToList();
                }

                // Only ShowEmptyOrders can keep an order whose items were all filtered out; the
                // fallback flag is not consulted here.
                if (order.Items.Length == 0 && !filter.ShowEmptyOrders)
                {
                    PluginContext.Log.Info($"Order {order.Number} excluded: kitchenStatus=no matching items, screen={screenCode}");
                    include = false;
                }
            }

            if (include)
                result.Add(order);
        }

        return result;
    }

    /// <summary>
    /// An item matches through its own mapped status and kitchen, or through any separate modifier
    /// that matches. Example: the allowed statuses hold only COOKING_2, and the item is Processed
    /// (COMPLETED) with a separate modifier in Processing2. The item fails on itself, but the
    /// modifier matches, so the item is kept and marked separate and read-only.
    /// </summary>
    private static bool ItemMatchesAllowedStatuses(
        KitchenOrderItem item,
        HashSet<int> allowedKitchenStatuses,
        HashSet<Guid> allowedKitchenIds = null)
    {
        if (item is null) return false;

        // An item with no KitchenId passes the kitchen check even when an allowed set exists;
        // modifiers follow the same rule.
        var stationMatches = allowedKitchenIds is null || (!item.KitchenId.HasValue || allowedKitchenIds.Contains(item.KitchenId.Value));
        var webStatus = (int)MapKitchenOrderItemToWebForFiltering(item);
        var itemMatchesStatus = allowedKitchenStatuses.Contains(webStatus);

        if (stationMatches && itemMatchesStatus)
            return true;

        if (item.Modifiers is not null && item.Modifiers.Any(modifier =>
                modifier is not null && modifier.IsSeparate &&
                ModifierMatchesAllowedStatuses(modifier, allowedKitchenStatuses, allowedKitchenIds)))
        {
            item.IsSeparate = true;
            item.IsReadOnly = true;
            // The snapshot is taken only once, before Apply prunes modifiers, so a later call
            // keeps the first full list of separate modifiers.
            if (item.UnfilteredSeparateModifiers is null && item.Modifiers is not null)
                item.UnfilteredSeparateModifiers = item.Modifiers.Where(m => m is not null && m.IsSeparate).ToList();
            return true;
        }

        return false;
    }

    private static bool ModifierMatchesAllowedStatuses(
        KitchenOrderModifier modifier,
        HashSet<int> allowedKitchenStatuses,
        HashSet<Guid> allowedKitchenIds = null)
    {
        if (modifier is null) return false;

        var stationMatches = allowedKitchenIds is null || (!modifier.KitchenId.HasValue || allowedKitchenIds.Contains(modifier.KitchenId.Value));
        var webStatus = (int)MapKitchenOrderModifierToWebForFiltering(modifier);
        var statusMatches = allowedKitchenStatuses.Contains(webStatus);

        return stationMatches && statusMatches;
    }

    private static WebKitchenStatus MapKitchenOrderItemToWebForFiltering(KitchenOrderItem item)
    {
        if (item == null) return WebKitchenStatus.QUEUED;

        // A cancelled item is shown by the state it reached. That is the source cooking item's
        // processing status when present, told whether cooking had an estimated start; otherwise
        // its timestamps are checked from served down to queued.
        if (item.KitchenStatus == KDSItemKitchenStatus.Cancelled)
        {
            if (item.SourceCookingItem is not null)
                return item.SourceCookingItem.ProcessingStatus.MapToWebKitchenStatus(item.SourceCookingItem.EstimatedCookingBeginTime.HasValue);

            if (item.ServeTime.HasValue) return WebKitchenStatus.SERVED;
            if (item.ProcessingCompleteTime.HasValue) return WebKitchenStatus.COMPLETED;
            if (!item.EstimatedCookingBeginTime.HasValue) return WebKitchenStatus.QUEUED;
            return WebKitchenStatus.READY_FOR_COOKING;
        }

        return MapKdsItemToWeb(item.KitchenStatus);
    }

    private static WebKitchenStatus MapKitchenOrderModifierToWebForFiltering(KitchenOrderModifier modifier)
    {
        if (modifier == null) return WebKitchenStatus.QUEUED;

        if (modifier.KitchenStatus == KDSItemKitchenStatus.Cancelled)
        {
            // Unlike items, the estimated start is passed as false and there is no
            // READY_FOR_COOKING branch, so a cancelled modifier without timestamps maps to QUEUED.
            if (modifier.SourceModifierItem is not null)
                return modifier.SourceModifierItem.ProcessingStatus.MapToWebKitchenStatus(false);

            if (modifier.ServeTime.HasValue) return WebKitchenStatus.SERVED;
            if (modifier.ProcessingCompleteTime.HasValue) return WebKitchenStatus.COMPLETED;
            return WebKitchenStatus.QUEUED;
        }

        return MapKdsItemToWeb(modifier.KitchenStatus);
    }

    private static WebKitchenStatus MapKdsItemToWeb(KDSItemKitchenStatus status)
    {
        // Processed and Packed both map to COMPLETED, and any status not listed falls back to
        // QUEUED.
        return status switch
        {
            KDSItemKitchenStatus.Waiting => WebKitchenStatus.QUEUED,
            KDSItemKitchenStatus.ReadyToCook => WebKitchenStatus.READY_FOR_COOKING,
            KDSItemKitchenStatus.Processing1 => WebKitchenStatus.COOKING_1,
            KDSItemKitchenStatus.Processing2 => WebKitchenStatus.COOKING_2,
            KDSItemKitchenStatus.Processing3 => WebKitchenStatus.COOKING_3,
            KDSItemKitchenStatus.Processing4 => WebKitchenStatus.COOKING_4,
            KDSItemKitchenStatus.Processed => WebKitchenStatus.COMPLETED,
            KDSItemKitchenStatus.Packed => WebKitchenStatus.COMPLETED,
            KDSItemKitchenStatus.Served => WebKitchenStatus.SERVED,
            _ => WebKitchenStatus.QUEUED
        };
    }
}
