/*
 * Reads recipe charts for products through injected delegates, caches charts per product id and
 * images per image id, and turns charts into DTOs for a kitchen display, expanding ingredient
 * sub-charts recursively. Chart and image loads run through single-flight runners keyed by id and
 * cache generation, so callers that overlap share one source call. When a source fails, the last
 * known cached value is used, and if there is none an AssemblyChartUnavailableException is raised.
 * An AssemblyChartRefreshContext passed between calls pins one cache state and remembers
 * per-product results and errors for the whole request. It also gathers flags for stale data,
 * partial data and recipe availability. ResetCache replaces the cache state as a whole instead of
 * clearing it in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Сервис для работы с технологическими картами блюд (Assembly Charts / Recipes)
    /// </summary>
    public class AssemblyChartService : IAssemblyChartCacheReset
    {
        private readonly IScreenUpdateService _screenUpdateService;
        /// <summary>
        /// Source delegates. The public constructor binds them to PluginContext operations and
        /// licensing, while the internal one accepts any functions.
        /// </summary>
        private readonly Func<IProduct, IReadOnlyList<IAssemblyChart>> _loadCharts;
        private readonly Func<IAssemblyChart, byte[]> _loadImage;
        private readonly Func<bool> _recipesEnabled;
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Guards the check-then-add on _failureLogs, so failures that happen at the same time for
        /// one id produce a single warning.
        /// </summary>
        private readonly object _failureLogGate = new object();
        /// <summary>
        /// Holds a marker entry per product or image id whose failure has already been warned
        /// about. Product ids and image ids share this one key space.
        /// </summary>
        private readonly AssemblyChartCache<object> _failureLogs =
            new AssemblyChartCache<object>(500, TimeSpan.FromMinutes(5));
        /// <summary>
        /// Both runners receive the id together with the current cache Generation for each load.
        /// </summary>
        private readonly AssemblyChartSingleFlight<SourceResult> _chartLoads;
        private readonly AssemblyChartSingleFlight<byte[]> _imageLoads;
        private readonly object _resetGate = new object();
        /// <summary>
        /// Swapped whole by ResetCache. Readers take it with Volatile.Read and store it in the
        /// context, so one request keeps a single state even if a reset happens meanwhile.
        /// </summary>
        private CacheState _cache;

        /// <summary>
        /// Loads charts and images from the host; recipes are available only with the recipes
        /// licence module.
        /// </summary>
        public AssemblyChartService(IScreenUpdateService screenUpdateService)
            : this(
                screenUpdateService,
                product => PluginContext.Operations.GetAssemblyCharts(product),
                chart => chart.ImageId.HasValue ? PluginContext.Operations.GetAssemblyChartImage(chart.ImageId.Value) : null,
                () => PluginContext.Licensing.IsEnabled(LicenseModuleIds.RecipesApi))
        {
        }

        /// <summary>
        /// Defaults: recipes are treated as always enabled, the clock is DateTime.UtcNow and the
        /// chart lifetime is 30 minutes. A null sharedWaitTimeout is passed to both single-flight
        /// runners as is.
        /// </summary>
        internal AssemblyChartService(
            IScreenUpdateService screenUpdateService,
            Func<IProduct, IReadOnlyList<IAssemblyChart>> loadCharts,
            Func<IAssemblyChart, byte[]> loadImage,
            Func<bool> recipesEnabled = null,
            TimeSpan? refreshInterval = null,
            Func<DateTime> utcNow = null,
            TimeSpan? sharedWaitTimeout = null)
        {
            _screenUpdateService =
                screenUpdateService ?? throw new ArgumentNullException(nameof(screenUpdateService));
            _loadCharts = loadCharts ?? throw new ArgumentNullException(nameof(loadCharts));
            _loadImage = loadImage ?? throw new ArgumentNullException(nameof(loadImage));
            _recipesEnabled = recipesEnabled ?? (() => true);
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            // Only the chart cache uses refreshInterval. The image cache always gets the fixed
            // arguments 100 and 30 minutes.
            var ttl = refreshInterval ?? TimeSpan.FromMinutes(30);
            _cache = new CacheState(
                new AssemblyChartCache<IReadOnlyList<IAssemblyChart>>(500, ttl, _utcNow),
                new AssemblyChartCache<byte[]>(100, TimeSpan.FromMinutes(30), _utcNow));
            _chartLoads = new AssemblyChartSingleFlight<SourceResult>(sharedWaitTimeout);
            _imageLoads = new AssemblyChartSingleFlight<byte[]>(sharedWaitTimeout);
        }

        /// <summary>
        /// Invalidates both caches by building invalidated copies, so a reader that already pinned
        /// the old state can finish its request with it.
        /// </summary>
        public void ResetCache()
        {
            // The lock makes read-copy-swap atomic against other resets. Readers do not take it.
            lock (_resetGate)
            {
                var current = Volatile.Read(ref _cache);
                // The new CacheState gets a fresh Generation Guid, which later loads pass to the
                // single-flight runners alongside the id.
                Interlocked.Exchange(ref _cache, new CacheState(
                    current.Charts.CreateInvalidatedCopy(),
                    current.Images.CreateInvalidatedCopy()));
            }
            PluginContext.Log.Info("[AssemblyChart] Recipe and image caches invalidated; refresh on next access.");
        }

        /// <summary>
        /// Immutable pairing of the chart and image caches with the Generation identifier that
        /// marks which reset they belong to.
        /// </summary>
        internal sealed class CacheState
        {
            internal readonly AssemblyChartCache<IReadOnlyList<IAssemblyChart>> Charts;
            internal readonly AssemblyChartCache<byte[]> Images;
            internal readonly Guid Generation = Guid.NewGuid();

            internal CacheState(
                AssemblyChartCache<IReadOnlyList<IAssemblyChart>> charts,
                AssemblyChartCache<byte[]> images)
            {
                Charts = charts;
                Images = images;
            }
        }

        /// <summary>
        /// Форматирует DateTime в ISO 8601 с системным часовым поясом.
        /// DateTime.ToString("o") выдаёт Unspecified-формат без offset, из-за чего
        /// JSON-клиенты трактуют дату как UTC и показывают на 3 часа вперёд.
        /// </summary>
        private static string FormatDateTimeIso(DateTime? dt)
        {
            // A null input gives null. The offset is taken for the given value itself, so
            // daylight-saving changes follow that time. Fractional seconds are dropped, and zzz
            // writes the offset as +hh:mm.
            if (!dt.HasValue) return null;
            var offset = TimeZoneInfo.Local.GetUtcOffset(dt.Value);
            var dto = new DateTimeOffset(dt.Value, offset);
            return dto.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }

        /// <summary>
        /// Находит IKitchenOrder и IKitchenOrderProductItem по ID в кеше сервиса.
        /// </summary>
        public (IKitchenOrder order, IKitchenOrderProductItem item) ResolveOrderAndItem(Guid orderId, Guid itemId)
        {
            // Searches every screen's cached orders. The first order with a matching id whose
            // source order holds the item decides the result. If the item is not a product item,
            // the result is the source order with a null item. If the item is absent, the search
            // moves on to the next screen. Any exception is logged and gives (null, null).
            try
            {
                var orders = _screenUpdateService.CachedOrders;
                if (orders == null) return (null, null);

                foreach (var screen in orders.Values)
                {
                    if (screen?.Orders == null) continue;

                    var kitchenOrder = screen.Orders.FirstOrDefault(o => o.Id == orderId);
                    if (kitchenOrder?.SourceKitchenOrder == null) continue;

                    var sourceOrder = kitchenOrder.SourceKitchenOrder;
                    var item = sourceOrder.Items.FirstOrDefault(i => i.Id == itemId);
                    
                    if (item is IKitchenOrderProductItem productItem)
                    {
                        return (sourceOrder, productItem);
                    }
                    else if (item != null)
                    {
                        return (sourceOrder, null);
                    }
                }

                return (null, null);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[AssemblyChart] Error resolving order {orderId}: {ex.Message}", ex);
                return (null, null);
            }
        }

        /// <summary>
        /// Из списка assembly charts продукта выбирает текущий — первый попавший в диапазон
        /// [DateFrom, DateTo].
        /// </summary>
        internal static IAssemblyChart SelectCurrentChart(IReadOnlyList<IAssemblyChart> charts)
        {
            return SelectCurrentChart(charts, DateTime.Now);
        }

        /// <summary>
        /// Returns the first chart in list order whose DateFrom is at or before now and whose
        /// DateTo is absent or at or after now. Both ends are inclusive, and a chart without
        /// DateFrom never matches. Example: A runs from 10:00 with no end and B runs 09:00–11:00.
        /// At 10:30 both qualify, and A wins because it comes first.
        /// </summary>
        internal static IAssemblyChart SelectCurrentChart(IReadOnlyList<IAssemblyChart> charts, DateTime now)
        {
            return charts.FirstOrDefault(c =>
                c.DateFrom.HasValue && c.DateFrom.Value <= now &&
                (!c.DateTo.HasValue || c.DateTo.Value >= now));
        }

        /// <summary>
        /// Lookup order: pinned context state, availability flag, context results, context errors,
        /// licence check, cache, then a shared source load. A null product returns an empty list
        /// without touching the context.
        /// </summary>
        internal async Task<IReadOnlyList<IAssemblyChart>> GetAssemblyChartsAsync(
            IProduct product,
            AssemblyChartRefreshContext context = null)
        {
            if (product == null) return new List<IAssemblyChart>();
            context = context ?? new AssemblyChartRefreshContext();
            // Pins the cache state on first use, so every lookup during one refresh uses the same
            // state even if ResetCache runs in between.
            var cache = context.Cache ?? (context.Cache = Volatile.Read(ref _cache));
            // Once any call in this context has found recipes unavailable, later calls return
            // empty without checking the licence again.
            if (!context.RecipesApiAvailable) return Array.Empty<IAssemblyChart>();
            if (context.Charts.TryGetValue(product.Id, out var contextCharts))
                return contextCharts;
            // A product that already failed in this context rethrows the same captured exception
            // with its original stack trace, and the source is not asked again.
            if (context.Errors.TryGetValue(product.Id, out var contextError))
                contextError.Throw();

            try
            {
                if (!_recipesEnabled())
                {
                    context.RecipesApiAvailable = false;
                    return Array.Empty<IAssemblyChart>();
                }

                var hit = cache.Charts.TryGet(product.Id);
                if (hit != null)
                {
                    context.Charts.Add(product.Id, hit);
                    return hit;
                }

                // Concurrent callers for the same product and generation share one
                // LoadChartsWithFallback call. The wait passed in is the context's RemainingWait.
                var result = await _chartLoads.RunAsync(
                    product.Id,
                    () => LoadChartsWithFallback(product, cache),
                    context.RemainingWait,
                    cache.Generation).ConfigureAwait(false);
                // Flags only accumulate: one stale product marks the whole context stale, and one
                // load reporting recipes off turns availability off for the rest.
                context.IsStale |= result.IsStale;
                context.RecipesApiAvailable &= result.RecipesApiAvailable;
                context.Charts.Add(product.Id, result.Charts);
                return result.Charts;
            }
            catch (AssemblyChartUnavailableException ex)
            {
                // The loader already found no stale data. The exception is remembered so sibling
                // lookups for this product fail fast.
                context.Errors.Add(product.Id, System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex));
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, including one from the licence check or from RunAsync,
                // lands here. A licence that is now off turns the failure into an empty result.
                if (!RecipesEnabledAfterFailure())
                {
                    context.RecipesApiAvailable = false;
                    return Array.Empty<IAssemblyChart>();
                }

                LogSourceFailure(product.Id, ex);
                var stale = cache.Charts.GetLastKnown(product.Id);
                if (stale != null)
                {
                    context.IsStale = true;
                    context.Charts.Add(product.Id, stale);
                    return stale;
                }
                // No last known charts exist. The original exception is wrapped, remembered in the
                // context and thrown.
                var unavailable = new AssemblyChartUnavailableException(ex);
                context.Errors.Add(product.Id, System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(unavailable));
                throw unavailable;
            }
        }

        /// <summary>
        /// Runs inside the single-flight runner. The licence and cache are checked again because
        /// another caller may have filled the cache after this caller's first check. A null
        /// response is thrown as a failure, so it takes the same fallback path as an exception.
        /// </summary>
        private SourceResult LoadChartsWithFallback(IProduct product, CacheState cache)
        {
            try
            {
                if (!_recipesEnabled())
                    return new SourceResult { Charts = Array.Empty<IAssemblyChart>(), RecipesApiAvailable = false };
                var hit = cache.Charts.TryGet(product.Id);
                if (hit != null) return new SourceResult { Charts = hit };

                var charts = _loadCharts(product);
                if (charts == null) throw new InvalidOperationException("Assembly chart source returned no response.");
                cache.Charts.AddOrUpdate(product.Id, charts);
                // A success removes the failure marker, so the next failure for this product is
                // warned about again.
                ClearSourceFailure(product.Id);
                return new SourceResult { Charts = charts };
            }
            catch (Exception ex)
            {
                if (!RecipesEnabledAfterFailure())
                    return new SourceResult { Charts = Array.Empty<IAssemblyChart>(), RecipesApiAvailable = false };
                LogSourceFailure(product.Id, ex);
                var stale = cache.Charts.GetLastKnown(product.Id);
                if (stale == null) throw new AssemblyChartUnavailableException(ex);
                // Stale charts are returned as a result marked IsStale instead of an exception, so
                // every caller sharing this load sees the fallback.
                return new SourceResult { Charts = stale, IsStale = true };
            }
        }

        /// <summary>
        /// Checks the licence again after a failure. If the check itself throws, this returns true
        /// so the caller goes on to the stale-data fallback.
        /// </summary>
        private bool RecipesEnabledAfterFailure()
        {
            try
            {
                return _recipesEnabled();
            }
            catch
            {
                // Do not turn a licensing check failure into a false regional outage.
                // The source-level failure is still cached and reported below.
                return true;
            }
        }

        /// <summary>
        /// Warns at most once per id while a marker for it is still present in _failureLogs. Later
        /// failures for the same id are silent until ClearSourceFailure runs or the marker is gone.
        /// </summary>
        private void LogSourceFailure(Guid productId, Exception error)
        {
            lock (_failureLogGate)
            {
                if (_failureLogs.TryGet(productId) != null) return;
                _failureLogs.AddOrUpdate(productId, new object());
                PluginContext.Log.Warn($"[AssemblyChart] Source unavailable for '{productId}'; using cached data where available: {error.Message}");
            }
        }

        private void ClearSourceFailure(Guid productId)
        {
            lock (_failureLogGate) _failureLogs.Remove(productId);
        }

        /// <summary>
        /// Формирует lite-ref продукта. Размер передаётся отдельно, так как сочетание
        /// product + size может приходить из контекста нескольких уровней дерева.
        /// </summary>
        public AssemblyChartProductRefDto BuildProductRef(IProduct product, IProductSize size = null)
        {
            // The times use TimeSpan's hours component, so whole days are not shown. Minutes are
            // truncated. Example: 1h30m45s gives "01:30:45" and 90 minutes (90.75 cut to 90).
            // UsesDefaultCookingTime is true only when both times are null.
            if (product == null) return null;

            var cookingTimeNormal = product.CookingTimeNormal;
            var cookingTimePeak = product.CookingTimePeak;
            var usesDefaultCookingTime = !cookingTimeNormal.HasValue && !cookingTimePeak.HasValue;
            return new AssemblyChartProductRefDto
            {
                Id = product.Id.ToString(),
                Name = product.Name,
                Description = product.Description,
                SizeId = size?.Id.ToString(),
                SizeName = size?.Name,
                CookingPlaceTypeId = product.CookingPlaceType?.Id.ToString(),
                CookingPlaceTypeName = product.CookingPlaceType?.Name,
                CookingTimeNormal = cookingTimeNormal?.ToString(@"hh\:mm\:ss"),
                CookingTimePeak = cookingTimePeak?.ToString(@"hh\:mm\:ss"),
                CookingTimeNormalMinutes = cookingTimeNormal.HasValue ? (int)cookingTimeNormal.Value.TotalMinutes : (int?)null,
                CookingTimePeakMinutes = cookingTimePeak.HasValue ? (int)cookingTimePeak.Value.TotalMinutes : (int?)null,
                UsesDefaultCookingTime = usesDefaultCookingTime
            };
        }

        /// <summary>
        /// Returns null when no chart is current for this moment. An
        /// AssemblyChartUnavailableException from the lookup is passed on to the caller.
        /// </summary>
        internal async Task<AssemblyChartDto> GetOrBuildChartDtoAsync(
            IProduct product,
            AssemblyChartRefreshContext context = null)
        {
            if (product == null) return null;
            context = context ?? new AssemblyChartRefreshContext();
            var charts = await GetAssemblyChartsAsync(product, context).ConfigureAwait(false);
            var chart = SelectCurrentChart(charts);
            return await BuildAssemblyChartDtoAsync(chart, context).ConfigureAwait(false);
        }

        internal async Task<AssemblyChartDto> BuildAssemblyChartDtoAsync(
            IAssemblyChart chart,
            AssemblyChartRefreshContext context = null)
        {
            if (chart == null) return null;
            context = context ?? new AssemblyChartRefreshContext();
            // Seeding the set with the root product stops a recipe that lists itself from
            // expanding the root again.
            var visitedProductIds = new HashSet<Guid>();
            if (chart.Product != null) visitedProductIds.Add(chart.Product.Id);
            return await BuildAssemblyChartDtoInternalAsync(chart, 0, visitedProductIds, context).ConfigureAwait(false);
        }

        private async Task<AssemblyChartDto> BuildAssemblyChartDtoInternalAsync(
            IAssemblyChart chart,
            int depth,
            HashSet<Guid> visitedProductIds,
            AssemblyChartRefreshContext context)
        {
            if (chart == null) return null;

            // Charts at depth 3 are still built, but their ingredients are not expanded. Below the
            // root there are therefore at most three levels of sub-charts.
            if (depth >= 3)
            {
                PluginContext.Log.Info($"[AssemblyChart] Eager loading stopped at depth {depth} for product '{chart.Product?.Id}'");
            }

            var items = new List<AssemblyChartItemDto>();
            if (chart.Items != null)
            {
                foreach (var item in chart.Items.OrderBy(i => i.SortOrder))
                {
                    var ingredientProduct = item.Product;
                    AssemblyChartDto subChart = null;

                    // Add returns false for a product already on the current path, which breaks
                    // cycles. Example: A contains B and B contains A. B is expanded under A, but A
                    // inside B is not.
                    if (depth < 3 && ingredientProduct != null && visitedProductIds.Add(ingredientProduct.Id))
                    {
                        try
                        {
                            var subCharts = await GetAssemblyChartsAsync(ingredientProduct, context).ConfigureAwait(false);
                            var subChartEntity = SelectCurrentChart(subCharts);
                            subChart = await BuildAssemblyChartDtoInternalAsync(subChartEntity, depth + 1, visitedProductIds, context).ConfigureAwait(false);
                        }
                        catch (AssemblyChartUnavailableException)
                        {
                            // An ingredient without charts or cached data keeps a null SubChart
                            // and marks the result partial. Other exceptions propagate.
                            context.IsPartial = true;
                        }
                        finally
                        {
                            // Removing the id here means the set tracks only the current path. The
                            // same ingredient in two sibling branches is expanded in each.
                            visitedProductIds.Remove(ingredientProduct.Id);
                        }
                    }

                    items.Add(new AssemblyChartItemDto
                    {
                        ProductId = ingredientProduct?.Id.ToString(),
                        ProductName = ingredientProduct?.Name,
                        MeasuringUnitName = GetMeasuringUnitName(ingredientProduct),
                        AmountIn = item.AmountIn,
                        AmountMiddle = item.AmountMiddle,
                        AmountOut = item.AmountOut,
                        ProductSizeId = item.ProductSize?.Id.ToString(),
                        ProductSizeName = item.ProductSize?.Name,
                        SortOrder = item.SortOrder,
                        SubChart = subChart
                    });
                }
            }

            // IsActive uses the same inclusive rule as SelectCurrentChart. ImageUrl is left null
            // for callers to fill in with WithImageUrl. Any strategy other than Specific maps to
            // Common.
            var dto = new AssemblyChartDto
            {
                Id = chart.Id.ToString(),
                DateFrom = FormatDateTimeIso(chart.DateFrom),
                DateTo = FormatDateTimeIso(chart.DateTo),
                IsActive = chart.DateFrom.HasValue &&
                           chart.DateFrom.Value <= DateTime.Now &&
                           (!chart.DateTo.HasValue || chart.DateTo.Value >= DateTime.Now),
                AssembledAmount = chart.AssembledAmount,
                AssembledAmountUnit = GetMeasuringUnitName(chart.Product),
                TechnologyDescription = chart.TechnologyDescription,
                Description = chart.Description,
                Appearance = chart.Appearance,
                Organoleptic = chart.Organoleptic,
                OutputComment = chart.OutputComment,
                HasImage = chart.HasImage,
                ImageId = chart.ImageId?.ToString(),
                ImageUrl = null,
                ProductSizeAssemblyStrategy = chart.ProductSizeAssemblyStrategy == ProductSizeAssemblyStrategy.Specific
                    ? ProductSizeAssemblyStrategyDto.Specific
                    : ProductSizeAssemblyStrategyDto.Common,
                Items = items
            };

            return dto;
        }

        private static string GetMeasuringUnitName(IProduct product)
        {
            var mu = product?.MeasuringUnit;
            // Falls back to FullName only when Name is null, not when it is empty.
            return mu?.Name ?? mu?.FullName;
        }

        /// <summary>
        /// Возвращает пищевую ценность продукта.
        /// </summary>
        public FoodValueDto BuildFoodValueDto(IProduct product)
        {
            if (product?.FoodValue == null) return null;
            return BuildFoodValueDto(product.FoodValue);
        }

        public FoodValueDto BuildFoodValueDto(Brarovo.Front.Api.Data.DataTransferObjects.FoodValue foodValue)
        {
            if (foodValue == null) return null;

            // Fat, protein and carbohydrate are kept to one decimal and calories to a whole
            // number. Example: 12.34 fat gives 12.3, and 250.6 calories gives 251. A DTO reporting
            // IsEmpty after rounding is returned as null.
            var dto = new FoodValueDto
            {
                Fat = Math.Round(foodValue.Fat, 1),
                Protein = Math.Round(foodValue.Protein, 1),
                Carbohydrate = Math.Round(foodValue.Carbohydrate, 1),
                Caloricity = Math.Round(foodValue.Caloricity, 0)
            };

            return dto.IsEmpty ? null : dto;
        }

        /// <summary>
        /// Один вызов GetAllergenGroupsByProductIds для потенциально нескольких блюд.
        /// </summary>
        public (List<AllergenGroupDto> Groups, bool Available) GetAllergens(Guid[] productIds)
        {
            // The flag separates "no allergens" (empty list, true) from "lookup failed" (empty
            // list, false). All ids go to the host in one call.
            try
            {
                var raw = PluginContext.Operations.GetAllergenGroupsByProductIds(productIds);
                if (raw == null || raw.Count == 0)
                    return (new List<AllergenGroupDto>(), true);

                var groups = raw.Select(g => new AllergenGroupDto { Code = g.Code, Name = g.Name }).ToList();
                return (groups, true);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"[AssemblyChart] GetAllergenGroupsByProductIds failed: {ex.Message}");
                return (new List<AllergenGroupDto>(), false);
            }
        }

        /// <summary>
        /// Each modifier that is not null and not deleted produces an entry, even when it has no
        /// chart. A chart with no items counts as no chart.
        /// </summary>
        internal async Task<List<ModifierChartDto>> BuildModifierChartsAsync(
            IKitchenOrderProductItem productItem, Guid orderId, Guid itemId,
            AssemblyChartRefreshContext context = null)
        {
            context = context ?? new AssemblyChartRefreshContext();
            var result = new List<ModifierChartDto>();
            if (productItem?.Modifiers == null) return result;

            foreach (var modifier in productItem.Modifiers)
            {
                if (modifier == null || modifier.Deleted) continue;

                AssemblyChartDto modifierChartDto = null;
                try
                {
                    modifierChartDto = await GetOrBuildChartDtoAsync(modifier.Product, context).ConfigureAwait(false);
                    if (modifierChartDto?.Items == null || modifierChartDto.Items.Count == 0)
                        modifierChartDto = null;
                }
                catch (AssemblyChartUnavailableException)
                {
                    // A modifier whose chart cannot be loaded is still listed, without a chart,
                    // and the context is marked partial.
                    context.IsPartial = true;
                }

                result.Add(new ModifierChartDto
                {
                    ModifierId = modifier.Id.ToString(),
                    ModifierName = modifier.Product?.Name,
                    Quantity = modifier.Amount,
                    AssemblyChart = modifierChartDto?.WithImageUrl(
                        modifierChartDto.HasImage
                            ? $"/api/front-orders/{orderId}/items/{itemId}/assembly-chart/image?chartId={modifierChartDto.Id}&productId={modifier.Product.Id}&imageId={modifierChartDto.ImageId}"
                            : null),
                    FoodValue = BuildFoodValueDto(modifier.Product)
                });
                modifierChartDto = null;
            }

            return result;
        }

        /// <summary>
        /// Works only from the cache and never calls the source. An image is served only while the
        /// cached charts for the product still contain the requested chart (or the current one)
        /// with this exact ImageId. A mismatched image id therefore gives null.
        /// </summary>
        internal byte[] GetCachedImage(
            IProduct product,
            Guid? chartId,
            Guid imageId,
            AssemblyChartRefreshContext context = null)
        {
            if (!_recipesEnabled()) return null;
            context = context ?? new AssemblyChartRefreshContext();
            var cache = context.Cache ?? (context.Cache = Volatile.Read(ref _cache));
            var charts = cache.Charts.TryGet(product.Id);
            if (charts == null) return null;
            var chart = SelectChartForImage(charts, chartId);
            if (chart == null || !chart.HasImage || chart.ImageId != imageId) return null;
            return cache.Images.TryGet(imageId);
        }

        /// <summary>
        /// A failed chart lookup can raise AssemblyChartUnavailableException, which is passed on to
        /// the caller.
        /// </summary>
        internal async Task<IAssemblyChart> GetChartForImageAsync(
            IProduct product,
            Guid? chartId,
            Guid? imageId,
            AssemblyChartRefreshContext context = null)
        {
            if (!_recipesEnabled()) return null;
            var charts = await GetAssemblyChartsAsync(product, context).ConfigureAwait(false);
            return SelectChartForImage(charts, chartId);
        }

        private static IAssemblyChart SelectChartForImage(IReadOnlyList<IAssemblyChart> charts, Guid? chartId)
        {
            // Without a chart id the chart that is current by date is used. With one, the exact id
            // is matched regardless of its dates.
            return chartId == null 
                ? SelectCurrentChart(charts) 
                : charts.FirstOrDefault(c => c.Id == chartId.Value);
        }

        internal async Task<byte[]> GetOrFetchImageAsync(
            Guid? imageId,
            IAssemblyChart chart,
            AssemblyChartRefreshContext context = null)
        {
            if (imageId == null) return null;

            var id = imageId.Value;
            context = context ?? new AssemblyChartRefreshContext();
            var cache = context.Cache ?? (context.Cache = Volatile.Read(ref _cache));
            // The cache is checked before the chart, so a cached image is served even when no
            // chart was resolved.
            var cached = cache.Images.TryGet(id);
            if (cached != null)
            {
                PluginContext.Log.Info($"[AssemblyChart] Image cache HIT for '{id}' ({cached.Length} bytes)");
                return cached;
            }

            if (chart == null || !chart.HasImage) return null;

            PluginContext.Log.Info($"[AssemblyChart] Image cache MISS for '{id}', fetching from API...");

            try
            {
                // Concurrent requests for one image id and generation share a single FetchImage
                // call.
                return await _imageLoads.RunAsync(
                    id,
                    () => FetchImage(id, chart, cache),
                    context.RemainingWait,
                    cache.Generation).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is AssemblyChartUnavailableException)
            {
                // Only timeouts and unavailable errors fall back to the last known image. Other
                // exceptions propagate unchanged.
                LogSourceFailure(id, ex);
                var stale = cache.Images.GetLastKnown(id);
                if (stale != null) return stale;
                throw new AssemblyChartUnavailableException(ex);
            }
        }

        private byte[] FetchImage(Guid id, IAssemblyChart chart, CacheState cache)
        {
            // Checked again inside the shared load, because an earlier run may have stored the
            // image after this caller missed the cache.
            var cached = cache.Images.TryGet(id);
            if (cached != null) return cached;
            try
            {
                var bytes = _loadImage(chart);
                // Null or empty results are returned but not cached, so the next request asks the
                // source again.
                if (bytes != null && bytes.Length > 0)
                {
                    cache.Images.AddOrUpdate(id, bytes);
                    ClearSourceFailure(id);
                    PluginContext.Log.Info($"[AssemblyChart] Image cached for '{id}' ({bytes.Length} bytes), image cache size: {cache.Images.Count}");
                }
                return bytes;
            }
            catch (Exception ex)
            {
                LogSourceFailure(id, ex);
                throw new AssemblyChartUnavailableException(ex);
            }
        }

        /// <summary>
        /// Uses the same dates and activity rule as the full DTO. ItemsCount counts every item,
        /// whatever its size.
        /// </summary>
        public AssemblyChartVersionSummary BuildVersionSummary(IAssemblyChart chart)
        {
            if (chart == null) return null;

            return new AssemblyChartVersionSummary
            {
                Id = chart.Id.ToString(),
                DateFrom = FormatDateTimeIso(chart.DateFrom),
                DateTo = FormatDateTimeIso(chart.DateTo),
                IsActive = chart.DateFrom.HasValue &&
                           chart.DateFrom.Value <= DateTime.Now &&
                           (!chart.DateTo.HasValue || chart.DateTo.Value >= DateTime.Now),
                AssembledAmount = chart.AssembledAmount,
                HasImage = chart.HasImage,
                ImageId = chart.ImageId?.ToString(),
                ProductSizeAssemblyStrategy = chart.ProductSizeAssemblyStrategy == ProductSizeAssemblyStrategy.Specific
                    ? ProductSizeAssemblyStrategyDto.Specific
                    : ProductSizeAssemblyStrategyDto.Common,
                ItemsCount = chart.Items?.Count ?? 0
            };
        }

        /// <summary>
        /// Применяет ProductSizeAssemblyStrategy к списку items.
        /// Specific — только items с совпадающим ProductSizeId;
        /// иначе — только items без размера.
        /// </summary>
        public List<AssemblyChartItemDto> FilterChartItemsBySize(List<AssemblyChartItemDto> items, ProductSizeAssemblyStrategyDto strategy, IProductSize itemSize)
        {
            // With Specific, only items whose size id equals itemSize's id are kept. A null
            // itemSize keeps only items without a size. With Common, only items without a size are
            // kept. Example: items sized S, M and none, with Specific and size M, keep the M item.
            // With Common they keep the unsized one.
            if (items == null || items.Count == 0) return new List<AssemblyChartItemDto>();

            string targetSizeId = strategy == ProductSizeAssemblyStrategyDto.Specific
                ? itemSize?.Id.ToString()
                : null;

            // Results are new item objects with filtered sub-charts, so the input list and its
            // items are not modified.
            return items
                .Where(i => i.ProductSizeId == targetSizeId)
                .Select(i => new AssemblyChartItemDto
                {
                    ProductId = i.ProductId,
                    ProductName = i.ProductName,
                    MeasuringUnitName = i.MeasuringUnitName,
                    AmountIn = i.AmountIn,
                    AmountMiddle = i.AmountMiddle,
                    AmountOut = i.AmountOut,
                    ProductSizeId = i.ProductSizeId,
                    ProductSizeName = i.ProductSizeName,
                    SortOrder = i.SortOrder,
                    SubChart = FilterSubChart(i.SubChart)
                }).ToList();
        }

        /// <summary>
        /// Sub-charts are always filtered with no size, so a Specific sub-chart keeps only its
        /// unsized items.
        /// </summary>
        private AssemblyChartDto FilterSubChart(AssemblyChartDto subChart)
        {
            if (subChart == null) return null;
            var copy = subChart.WithImageUrl(subChart.ImageUrl);
            copy.Items = FilterChartItemsBySize(subChart.Items, subChart.ProductSizeAssemblyStrategy, null);
            return copy;
        }

        /// <summary>
        /// Result of one shared chart load. RecipesApiAvailable stays true unless the loader found
        /// the licence off.
        /// </summary>
        private sealed class SourceResult
        {
            public IReadOnlyList<IAssemblyChart> Charts;
            public bool IsStale;
            public bool RecipesApiAvailable = true;
        }
    }
}
