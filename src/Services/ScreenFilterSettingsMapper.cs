/*
 * Builds the ScreenFilterSettings for a screen from its queue GUIDs and display options and caches
 * it per screen code in a static dictionary shared by every caller. A cache hit returns the
 * instance built earlier and ignores the queue lookup passed in, until InvalidateCache clears the
 * whole cache. BuildKitchenStatusPairs is also used by OrderFilterService to rebuild pairs from a
 * screen when a filter carries none.
 */
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Преобразует KdsScreenDto в ScreenFilterSettings (фильтр для заказов на выбранном экране).
    /// </summary>
    public static class ScreenFilterSettingsMapper
    {
        /// <summary>
        /// Created lazily by FromScreen; setting it to null discards every cached filter at once.
        /// </summary>
        private static ConcurrentDictionary<string, ScreenFilterSettings> cachedData;
        public static void InvalidateCache()
        {
            cachedData = null;
        }
        public static ScreenFilterSettings FromScreen(KdsScreenDto screen, Func<Guid, string> getQueueCodeByGuid)
        {
            var filter = new ScreenFilterSettings();
            // A null screen gets a fresh empty filter that is never cached.
            if (screen == null)
                return filter;
            if(cachedData == null) cachedData = new ConcurrentDictionary<string, ScreenFilterSettings>();
            cachedData.TryGetValue(screen.Code, out var alreadyCachedFilter);
            if(alreadyCachedFilter != null) 
                return alreadyCachedFilter;
            if (screen.QueuesGuids != null)
            {
                foreach (var queueGuid in screen.QueuesGuids)
                {
                    // Any non-empty GUID marks the screen as queue-filtered even if it resolves to
                    // no code, and OrderFilterService then excludes every order when no code
                    // resolved at all.
                    if (queueGuid == Guid.Empty) continue;
                    filter.HasQueueGuidFilter = true;
                    var queueCode = getQueueCodeByGuid?.Invoke(queueGuid);
                    if (!string.IsNullOrEmpty(queueCode))
                        filter.AllowedQueueCodes.Add(queueCode);
                }
            }

            var display = screen.Display;
            foreach (var orderType in display.TypeOrder)
                filter.AllowedOrderTypeNames.Add(orderType);

            var statuses = display.KitchenOrderStatuses.Select(x =>StatusExtentions.MapStatusStringToInt(x));
            foreach (var status in statuses)
            {
                PluginContext.Log.Info($"Result {status}");
                filter.AllowedKitchenStatuses.Add(status);
            }

            // Empty orders are shown only when the display allows it and the screen also has order
            // status predicates.
            filter.ShowEmptyOrders = display.ShowEmptyOrders && screen.HasOrderStatusPredicates;
            filter.BumpUnpaidOrders = display.BumpUnpaidOrders;

            if (display.MainItemPredicates != null && display.MainItemPredicates.Count > 0)
            {
                // Для UI-фильтрации показываем статусы, по которым плагин реально пропускает позиции.
                foreach (var predicate in display.MainItemPredicates)
                {
                    var showStatus = StatusExtentions.MapStatusStringToInt(predicate.ShowStatus.ToString());
                    filter.AllowedKitchenStatuses.Add(showStatus);
                }

                // Built from the same predicates as the loop above, so each pair's ShowStatus is
                // also in the flat set.
                filter.AllowedKitchenStatusPairs = BuildKitchenStatusPairs(display.MainItemPredicates);

                if (screen.HasOrderStatusPredicates)
                {
                    // При настроенных OrderStatusPredicates добавляем статусы BumpToStatus и SERVED
                    // в AllowedKitchenStatuses и AllowedKitchenStatusPairs.
                    foreach (var predicate in display.MainItemPredicates.Where(p => p.BumpToStatus.HasValue))
                    {
                        var bumpToStatus = StatusExtentions.MapStatusStringToInt(predicate.BumpToStatus.Value.ToString());
                        filter.AllowedKitchenStatuses.Add(bumpToStatus);
                        filter.AllowedKitchenStatusPairs.Add((predicate.ProductionPlace, bumpToStatus));
                    }
                    var servedStatus = StatusExtentions.MapStatusStringToInt(WebKitchenStatus.SERVED.ToString());
                    filter.AllowedKitchenStatuses.Add(servedStatus);
                    // Example: predicates (P1, COOKING_1, bump to COMPLETED) and (P2, QUEUED) give
                    // pairs (P1,COOKING_1), (P2,QUEUED), (P1,COMPLETED), (P1,SERVED) and
                    // (P2,SERVED).
                    foreach (var productionPlace in display.MainItemPredicates.Select(p => p.ProductionPlace).Distinct())
                    {
                        filter.AllowedKitchenStatusPairs.Add((productionPlace, servedStatus));
                    }
                }
            }

            foreach (var source in display.OrderSources)
                filter.AllowedOrderSources.Add(source);

            // Для отладки: формируем информацию о предикатах
            string predicatesInfo = "";
            if (screen.HasOrderStatusPredicates)
            {
                var predicateDescriptions = screen.OrderStatusPredicates.Select(p =>
                    $"ShowStatus={p.ShowStatus}, BumpToStatus={p.BumpToStatus?.ToString() ?? "null"}").ToList();
                predicatesInfo = $"\nOrderStatusPredicates (count={screen.OrderStatusPredicates.Count}): [{string.Join("; ", predicateDescriptions)}]";
            }
            else
            {
                predicatesInfo = "\nOrderStatusPredicates: not configured, filtering by item statuses only";
            }

            // Lists only the raw predicates, so the BumpToStatus and SERVED pairs added above do
            // not appear here.
            var pairsInfo = display.MainItemPredicates != null ?
                $"\nKitchenStatusPairs=" + string.Join(", ", display.MainItemPredicates.Select(p => $"({p.ProductionPlace},{p.ShowStatus})")) : "";

            PluginContext.Log.Info(
                $"Filter for screen {screen.Code} ({screen.Name}): \n" +
                $"AllowedOrderTypes={string.Join(",", filter.AllowedOrderTypeNames)} " +
                $"\nHasQueueGuidFilter={filter.HasQueueGuidFilter} AllowedQueueCodes={string.Join(",", filter.AllowedQueueCodes)} " +
                $"\nAllowedSources={string.Join(",", filter.AllowedOrderSources)} " +
                $"\nAllowedStatuses='{string.Join("', '", filter.AllowedKitchenStatuses.Select(x => StatusExtentions.MapIntToWebKitchenStatus(x).ToString()))}' {string.Join(",", filter.AllowedKitchenStatuses)} " +
                $"\nShowEmptyOrders={filter.ShowEmptyOrders} BumpUnpaidOrders={filter.BumpUnpaidOrders}" + pairsInfo + predicatesInfo);

            // Only a cache miss reaches this point, so the log above is written once per screen
            // code between invalidations. The stored instance is the one returned, so changes
            // callers make to it persist in the cache.
            cachedData.AddOrUpdate(screen.Code, filter, (_, _) => filter);
            return filter;
        }

        /// <summary>
        /// Returns an empty set for null or empty input; predicates with the same place and show
        /// status collapse into one pair.
        /// </summary>
        internal static HashSet<(Guid ProductionPlace, int Status)> BuildKitchenStatusPairs(IReadOnlyCollection<MainItemPredicate> predicates)
        {
            if (predicates == null || predicates.Count == 0)
                return new HashSet<(Guid ProductionPlace, int Status)>();

            return new HashSet<(Guid ProductionPlace, int Status)>(
                predicates.Select(p => (p.ProductionPlace, StatusExtentions.MapStatusStringToInt(p.ShowStatus.ToString()))));
        }
    }
}
