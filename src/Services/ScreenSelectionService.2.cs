/*
 * Turns a configured KDS screen into the filter settings used to filter orders, and picks which
 * screen's settings apply. ScreenFilterSettingsMapper collects allowed order types, queue codes,
 * sources and kitchen statuses from the screen and its display settings. It keeps each result in a
 * static dictionary keyed by screen code, which every caller shares until InvalidateCache is
 * called. ScreenSelectionService finds a screen in the cached settings by code, falling back to
 * the first screen, then builds a queue guid to code lookup for the mapper. SelectScreenByCode
 * stores the result for GetCurrentFilter, while GetFilterByCode only returns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using Brarovo.Front.Api.WebKDS;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Filter criteria derived from a <see cref="KdsScreenDto"/> for process some orders
    /// </summary>
    public sealed class ScreenFilterSettings
    {
        /// <summary>
        /// An empty set means the order type check is skipped during filtering; names compare
        /// case-insensitively.
        /// </summary>
        public HashSet<string> AllowedOrderTypeNames { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Set when the screen had configured queue filter</summary>
        public bool HasQueueGuidFilter { get; set; }
        /// <summary>Queue codes resolved from the screen's queue guids</summary>
        public HashSet<string> AllowedQueueCodes { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Order sources names that must be in order</summary>
        public HashSet<string> AllowedOrderSources { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kitchen statuses that must be in some of order's items for condition that 
        /// order has statuses and has item/modifier with allowed status
        /// </summary>
        public HashSet<int> AllowedKitchenStatuses { get; set; } = new HashSet<int>();

        /// <summary>When false, orders with no kitchen items (null list) are filtered out</summary>
        public bool ShowEmptyOrders { get; set; }
        /// <summary>
        /// Copied from the screen's display settings and written to the log with the rest of the
        /// filter.
        /// </summary>
        public bool BumpUnpaidOrders { get; set; }
    }

    /// <summary>
    /// Builds <see cref="ScreenFilterSettings"/> from <see cref="KdsScreenDto"/>
    /// </summary>
    public static class ScreenFilterSettingsMapper
    {
        /// <summary>
        /// Created lazily on first use and shared by every caller. Keys use the default string
        /// comparer, so codes differing only in case get separate entries, while the service's
        /// screen lookup ignores case. A hit returns the same settings instance each time, so
        /// changing its sets changes the filter for everyone holding it.
        /// </summary>
        private static ConcurrentDictionary<string, ScreenFilterSettings> cachedData;

        /// <summary>
        /// Dropping the dictionary makes the next FromScreen call rebuild each screen from its
        /// current configuration; cached settings are not refreshed any other way.
        /// </summary>
        public static void InvalidateCache()
        {
            cachedData = null;
        }

        /// <param name="getQueueCodeByGuid">Resolves queue <see cref="Guid"/> to queue code; may be null.</param>
        public static ScreenFilterSettings FromScreen(KdsScreenDto screen, Func<Guid, string> getQueueCodeByGuid)
        {
            var filter = new ScreenFilterSettings();
            // A null screen gets fresh empty settings that are not cached.
            if (screen == null)
            {
                return filter;
            }

            if (cachedData == null) cachedData = new ConcurrentDictionary<string,ScreenFilterSettings>();
            ScreenFilterSettings cached = null;
            // A hit returns before anything below runs, including getQueueCodeByGuid, so a changed
            // queue list or resolver has no effect until the cache is invalidated.
            cachedData.TryGetValue(screen.Code, out cached);
            if (cached != null) {
                return cached;
            }
            if (screen.QueuesGuids != null) {
                foreach (var qg in screen.QueuesGuids) {
                    if (qg == Guid.Empty) {
                        continue;
                    }

                    // The flag is set for any non-empty guid, even when its code does not resolve.
                    // Example: one configured guid missing from the lookup leaves
                    // HasQueueGuidFilter true and AllowedQueueCodes empty, and filtering then
                    // excludes every order.
                    filter.HasQueueGuidFilter = true;
                    var qCode = getQueueCodeByGuid != null ? getQueueCodeByGuid(qg) : null;
                    if (!string.IsNullOrEmpty(qCode)) {
                        filter.AllowedQueueCodes.Add(qCode);
                    }
                }
            }

            var display = screen.Display;
            foreach (var o in display.TypeOrder)
                    filter.AllowedOrderTypeNames.Add(o);


            // Each configured status string is converted to its numeric form and logged one by
            // one.
            foreach (int s in display.KitchenOrderStatuses.Select(s => s.MapStatusStringToInt())) {
                PluginContext.Log.Info(string.Format("Result {0}", s));
                filter.AllowedKitchenStatuses.Add(s);
            }

            filter.ShowEmptyOrders = display.ShowEmptyOrders;
            filter.BumpUnpaidOrders = display.BumpUnpaidOrders;

            if (display.MainItemPredicates != null) {
                foreach (var mip in display.MainItemPredicates) {
                    // Each main item predicate's show status is added too, so the allowed statuses
                    // are the union of the display list and these predicates.
                    var s = mip.ShowStatus.ToString().MapStatusStringToInt();
                    filter.AllowedKitchenStatuses.Add(s);
                }
            }
            foreach (string source in display.OrderSources) {
                filter.AllowedOrderSources.Add(source);
            }

            // Order status predicates are only described in the log here; nothing from them goes
            // into the filter.
            var orderStatusPredicateInfo ="";
            if (screen.HasOrderStatusPredicates)
            {
                var predicateDescriptions = screen.OrderStatusPredicates
                    .Select(p => $"ShowStatus={p.ShowStatus}, BumpToStatus={p.BumpToStatus?.ToString() ?? "null"}")
                    .ToList();
                orderStatusPredicateInfo = $"\nOrderStatusPredicates (count={screen.OrderStatusPredicates.Count}): [{string.Join("; ", predicateDescriptions)}]";
            }
            else
            {
                orderStatusPredicateInfo = "\nOrderStatusPredicates: not configured, filtering by item statuses only";
            }

            PluginContext.Log.Info(
                $"Filter for screen {screen.Code} ({screen.Name}): " +
                $"\nAllowedOrderTypes={string.Join(",", filter.AllowedOrderTypeNames)} " +
                $"\nHasQueueGuidFilter={filter.HasQueueGuidFilter} AllowedQueueCodes={string.Join(",", filter.AllowedQueueCodes)} " +
                $"\nAllowedSources={string.Join(",", filter.AllowedOrderSources)} " +
                $"\nAllowedStatuses='{string.Join("', '", filter.AllowedKitchenStatuses.Select(x => x.MapIntToWebKitchenStatus()).ToArray())}' " + string.Join(",", filter.AllowedKitchenStatuses) + " " +
                $"\nShowEmptyOrders={filter.ShowEmptyOrders} BumpUnpaidOrders={filter.BumpUnpaidOrders}" +
                orderStatusPredicateInfo);

            // AddOrUpdate replaces any entry stored for the same code in the meantime, so the last
            // build wins in the cache.
            cachedData.AddOrUpdate(screen.Code, filter, (_,__) => filter);
            return filter;
        }
    }

    /// <summary>Default implementation of <see cref="IScreenSelectionService"/>.</summary>
    public sealed class ScreenSelectionService : IScreenSelectionService
    {
        private readonly SettingsService _settings;
        /// <summary>
        /// Starts as empty settings, so GetCurrentFilter returns a usable object before any screen
        /// is selected.
        /// </summary>
        private ScreenFilterSettings _current = new ScreenFilterSettings();

        public ScreenSelectionService(SettingsService settings)
        {
            _settings = settings;
        }

        /// <inheritdoc />
        public void SelectScreenByCode(string code)
        {
            var data = _settings.GetCached();
            // With no screens, the current filter is reset to empty settings rather than left at
            // the previous screen's.
            if (data?.Screens == null || data.Screens.Count == 0)
            {
                _current = new ScreenFilterSettings();
                return;
            }

            // Codes match case-insensitively, and a code that matches no screen selects the first
            // screen. Example: "bar" finds a screen coded "BAR", while "x" with no match takes the
            // first screen.
            var screen = data.Screens.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase))
                         ?? data.Screens.FirstOrDefault();
            if (screen == null)
            {
                _current = new ScreenFilterSettings();
                return;
            }

            // The lookup is rebuilt from the current settings on each call, but the mapper uses it
            // only on a cache miss.
            var queueCodeByGuid = BuildQueueCodeLookup(data);
            _current = ScreenFilterSettingsMapper.FromScreen(
                screen,
                guid => queueCodeByGuid.TryGetValue(guid, out var c) ? c : null);
        }

        /// <inheritdoc />
        public ScreenFilterSettings GetFilterByCode(string code)
        {
            // Resolves the screen the same way as SelectScreenByCode but leaves the current filter
            // untouched.
            var data = _settings.GetCached();
            if (data == null || data.Screens == null || data.Screens.Count == 0)
            {
                return new ScreenFilterSettings();
            }

            var screen = data.Screens.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase))
                         ?? data.Screens.FirstOrDefault();
            if (screen == null)
            {
                return new ScreenFilterSettings();
            }

            var queueCodeByGuid = BuildQueueCodeLookup(data);
            return ScreenFilterSettingsMapper.FromScreen(
                screen,
                guid => queueCodeByGuid.TryGetValue(guid, out var c) ? c : null);
        }

        /// <inheritdoc />
        public KdsScreenDto GetScreenByCode(string code)
        {
            var data = _settings.GetCached();
            if (data?.Screens == null || data.Screens.Count == 0)
            {
                // Null is returned when the settings hold no screens; otherwise an unmatched code
                // yields the first screen.
                return null;
            }
            return data.Screens.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase))
                   ?? data.Screens.FirstOrDefault();
        }

        /// <inheritdoc />
        public ScreenFilterSettings GetCurrentFilter()
        {
            return _current;
        }

        /// <summary>
        /// Skips null queues, empty guids and empty codes, and when two queues share a guid the one
        /// enumerated last wins. With no queues the map is empty, so every guid resolves to null
        /// and a screen with queue guids ends up excluding all orders.
        /// </summary>
        private static Dictionary<Guid, string> BuildQueueCodeLookup(KdsSettingsData data)
        {
            var map = new Dictionary<Guid, string>();
            if (data.Queues != null && data.Queues.Count > 0)
            {
                foreach (var q in data.Queues.Values)
                {
                    if (q != null && q.Guid != Guid.Empty && !string.IsNullOrEmpty(q.Code))
                    {
                        map[q.Guid] = q.Code;
                    }
                }

                return map;
            }

            return map;
        }
    }
}
