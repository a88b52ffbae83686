/*
 * Serves the kitchen display's HTTP endpoints under api/front-orders for an order item's assembly
 * charts. The first returns one chart with nutrition, allergens and modifier charts, the second
 * returns summaries of all chart versions, and the third returns a chart image's bytes. Each
 * action resolves the order and item through AssemblyChartService and answers 404 with an error
 * code when something is missing. It then creates one AssemblyChartRefreshContext, passes it to
 * every service call, and copies its staleness flags into the response.
 * AssemblyChartUnavailableException becomes 503, and any other exception is logged and becomes
 * 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    [ApiController]
    [Route("api/front-orders")]
    public class AssemblyChartController : ControllerBase
    {
        /// <summary>
        /// Does every lookup for the actions; it is non-null once constructed.
        /// </summary>
        private readonly AssemblyChartService _service;

        public AssemblyChartController(AssemblyChartService service)
        {
            // Fails at construction so that no action can meet a null service.
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        // ────────────────────────────────────────────────────────────────────
        // 1. Текущая версия техкарты для блюда (+ опционально конкретная по chartId)
        // ────────────────────────────────────────────────────────────────────
        [HttpGet("{orderId}/items/{itemId}/assembly-chart")]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<ActionResult<AssemblyChartDetailsResponse>> GetAssemblyChart(
            [FromRoute] Guid orderId, [FromRoute] Guid itemId, [FromQuery] Guid? chartId = null)
        {
            try
            {
                // The order is checked before the item, so a missing order reports ORDER_NOT_FOUND
                // even if the item is also unknown.
                var (order, productItem) = _service.ResolveOrderAndItem(orderId, itemId);
                if (order == null) return NotFound(new { error = "ORDER_NOT_FOUND" });
                if (productItem == null) return NotFound(new { error = "ITEM_NOT_FOUND" });

                // Только основное блюдо позиции.
                var product = productItem.Product;
                if (product == null) return NotFound(new { error = "PRODUCT_NOT_FOUND" });
                // One context per request; the service calls below record their refresh state on
                // it, and the response reports it after all of them have run.
                var refresh = new AssemblyChartRefreshContext();

                // hasAny is taken from this list even when the returned chart comes from the
                // fallback path below.
                var allCharts = await _service.GetAssemblyChartsAsync(product, refresh);
                var hasAny = allCharts.Count > 0;

                AssemblyChartDto? chartDto;
                // The context is read after GetAssemblyChartsAsync has run. If the recipes API was
                // reported unavailable, any chartId is ignored and the default chart is used
                // instead.
                if (chartId.HasValue && refresh.RecipesApiAvailable)
                {
                    // Точный выбор версии по chartId.
                    var target = allCharts.FirstOrDefault(c => c.Id == chartId.Value);
                    // An id that is not among the loaded versions gives 404 rather than a fallback
                    // to the default chart.
                    if (target == null) return NotFound(new { error = "CHART_NOT_FOUND" });
                    chartDto = await _service.BuildAssemblyChartDtoAsync(target, refresh);
                }
                else
                {
                    // Либо chartId не указан, либо RecipesApi недоступен →
                    //   берём техкарту через GetOrBuildChartDtoAsync.
                    chartDto = await _service.GetOrBuildChartDtoAsync(product, refresh);
                }

                var productRef = _service.BuildProductRef(product, productItem.Size);
                // Nutrition comes from the item's own FoodValue first and falls back to the
                // product's when that gives null.
                var foodValue = _service.BuildFoodValueDto(productItem.FoodValue) ?? _service.BuildFoodValueDto(product);

                // Allergens are looked up for the main product plus the product of every modifier
                // that is non-null, not deleted and has a product. Ids are not de-duplicated. For
                // example, a dish with two modifiers, one of them deleted, sends two ids.
                var allergenProductIds = new List<Guid> { product.Id };
                if (productItem.Modifiers != null)
                {
                    foreach (var mod in productItem.Modifiers)
                    {
                        if (mod?.Product != null && !mod.Deleted)
                            allergenProductIds.Add(mod.Product.Id);
                    }
                }
                // allergensLoaded lets the client tell an empty allergen list from a load that
                // failed.
                var (allergens, allergensLoaded) = _service.GetAllergens(allergenProductIds.ToArray());

                // Uses the same refresh context, so the flags in the response also cover the
                // modifier charts.
                var modifierCharts = await _service.BuildModifierChartsAsync(productItem, orderId, itemId, refresh);

                string? imageUrl = null;
                if (chartDto != null)
                {
                    // Points at GetAssemblyChartImage with both chartId and imageId, so that
                    // action can try its cache fast path first.
                    imageUrl = chartDto.HasImage
                        ? $"/api/front-orders/{orderId}/items/{itemId}/assembly-chart/image?chartId={chartDto.Id}&imageId={chartDto.ImageId}"
                        : null;
                    // The filtering is computed from the chart's items, its size assembly strategy
                    // and the ordered item's size.
                    var filtered = _service.FilterChartItemsBySize(
                        chartDto.Items,
                        chartDto.ProductSizeAssemblyStrategy,
                        productItem.Size);
                    // The filtered list is set on the instance returned by WithImageUrl, which is
                    // the one placed in the response.
                    chartDto = chartDto.WithImageUrl(imageUrl);
                    chartDto.Items = filtered;
                }

                return Ok(new AssemblyChartDetailsResponse
                {
                    IsStale = refresh.IsStale, IsPartial = refresh.IsPartial,
                    RecipesApiAvailable = refresh.RecipesApiAvailable,
                    RefreshError = refresh.RefreshError,
                    OrderId = orderId.ToString(),
                    ItemId = itemId.ToString(),
                    HasAnyAssemblyCharts = hasAny,
                    Product = productRef,
                    AssemblyChart = chartDto,
                    FoodValue = foodValue,
                    AllergensLoaded = allergensLoaded,
                    Allergens = allergens,
                    ModifierCharts = modifierCharts
                });
            }
            catch (AssemblyChartUnavailableException)
            {
                // The source being unavailable is not logged and gives a fixed error code with
                // 503.
                return StatusCode(503, new { error = "ASSEMBLY_CHART_SOURCE_UNAVAILABLE" });
            }
            catch (Exception ex)
            {
                // Logs with the order and item ids before hiding the details behind
                // INTERNAL_ERROR.
                PluginContext.Log.Error($"[AssemblyChart] Error in GetAssemblyChart for order={orderId}, item={itemId}: {ex.Message}", ex);
                return StatusCode(500, new { error = "INTERNAL_ERROR" });
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // 2. Список доступных версий техкарты (лёгкие сводки)
        // ────────────────────────────────────────────────────────────────────
        [HttpGet("{orderId}/items/{itemId}/assembly-charts")]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<ActionResult<AssemblyChartVersionsResponse>> GetAssemblyCharts(
            [FromRoute] Guid orderId, [FromRoute] Guid itemId)
        {
            try
            {
                var (order, productItem) = _service.ResolveOrderAndItem(orderId, itemId);
                if (order == null) return NotFound(new { error = "ORDER_NOT_FOUND" });
                if (productItem == null) return NotFound(new { error = "ITEM_NOT_FOUND" });

                // Только основное блюдо
                var product = productItem.Product;
                if (product == null) return NotFound(new { error = "PRODUCT_NOT_FOUND" });
                // Its flags are filled only by the single chart load below.
                var refresh = new AssemblyChartRefreshContext();

                var allCharts = await _service.GetAssemblyChartsAsync(product, refresh);

                // No charts gives an empty Versions list with 200, not 404.
                var versions = allCharts.Select(c => _service.BuildVersionSummary(c)).ToList();

                return Ok(new AssemblyChartVersionsResponse
                {
                    IsStale = refresh.IsStale, IsPartial = refresh.IsPartial,
                    RecipesApiAvailable = refresh.RecipesApiAvailable,
                    RefreshError = refresh.RefreshError,
                    OrderId = orderId.ToString(),
                    ItemId = itemId.ToString(),
                    ProductId = product.Id.ToString(),
                    ProductName = product.Name,
                    Versions = versions
                });
            }
            catch (AssemblyChartUnavailableException)
            {
                return StatusCode(503, new { error = "ASSEMBLY_CHART_SOURCE_UNAVAILABLE" });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[AssemblyChart] Error in GetAssemblyCharts for order={orderId}, item={itemId}: {ex.Message}", ex);
                return StatusCode(500, new { error = "INTERNAL_ERROR" });
            }
        }

        /// <summary>
        /// Serves the bytes behind the imageUrl built in GetAssemblyChart, or a modifier's chart
        /// image when productId names a modifier's product.
        /// </summary>
        [HttpGet("{orderId}/items/{itemId}/assembly-chart/image")]
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> GetAssemblyChartImage(
            [FromRoute] Guid orderId, [FromRoute] Guid itemId,
            [FromQuery] Guid? chartId = null, [FromQuery] Guid? imageId = null, [FromQuery] Guid? productId = null)
        {
            try
            {
                var (order, productItem) = _service.ResolveOrderAndItem(orderId, itemId);
                if (order == null) return NotFound(new { error = "ORDER_NOT_FOUND" });
                if (productItem == null) return NotFound(new { error = "ITEM_NOT_FOUND" });

                // Поиск подходящего продукта: либо основное блюдо, либо один из модификаторов.
                IProduct product = productItem.Product;
                // Searches the modifiers only when productId differs from the main product's id,
                // including when the main product is null.
                if (productId.HasValue && productId.Value != product?.Id)
                {
                    // Deleted and null modifiers are skipped and the first matching product wins.
                    // With no match, product becomes null and the action returns 404 below.
                    var modifierProduct = productItem.Modifiers?
                        .Where(m => m != null && !m.Deleted)
                        .Select(m => m.Product)
                        .FirstOrDefault(p => p != null && p.Id == productId.Value);
                    product = modifierProduct;
                }
                if (product == null) return NotFound(new { error = "PRODUCT_NOT_FOUND" });

                var refresh = new AssemblyChartRefreshContext();

                // Fast-path: если imageId известен и есть в кеше — отдаём сразу.
                if (imageId.HasValue)
                {
                    // A cache hit returns without loading any chart. On a miss the action falls
                    // through to the slow path.
                    var cached = _service.GetCachedImage(product, chartId, imageId.Value, refresh);
                    if (cached != null)
                        return ImageFile(cached);
                }

                // Медленный путь: получаем техкарту через сервис (по chartId, если указан).
                var chart = await _service.GetChartForImageAsync(product, chartId, imageId, refresh);

                // The slow path runs even without imageId; the image id then comes from the chart
                // itself.
                if (chart == null) return NotFound(new { error = "CHART_NOT_FOUND" });

                // Нет картинки — возвращаем 404 без тяжёлой работы.
                if (!chart.HasImage)
                    return NotFound(new { error = "IMAGE_NOT_FOUND" });

                // Загружаем (или берём из кеша) по imageId техкарты.
                var bytes = await _service.GetOrFetchImageAsync(chart.ImageId, chart, refresh);
                // Null or empty bytes are both treated as a missing image.
                if (bytes == null || bytes.Length == 0)
                    return NotFound(new { error = "IMAGE_NOT_FOUND" });

                return ImageFile(bytes);
            }
            catch (AssemblyChartUnavailableException)
            {
                return StatusCode(503, new { error = "ASSEMBLY_CHART_SOURCE_UNAVAILABLE" });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[AssemblyChart] Error in GetAssemblyChartImage for order={orderId}, item={itemId}: {ex.Message}", ex);
                return StatusCode(500, new { error = "INTERNAL_ERROR" });
            }
        }

        /// <summary>
        /// The strong ETag is the quoted Base64 of the SHA-256 of the bytes, so identical bytes get
        /// the same tag across restarts. The content type is always image/jpeg and no download name
        /// is set.
        /// </summary>
        private FileContentResult ImageFile(byte[] bytes)
        {
            // Строгий ETag по содержимому: SHA256 даёт детерминированный id
            // (одна и та же картинка → один ETag, независимо от рестарта сервера).
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hash = sha.ComputeHash(bytes);
            var etag = new Microsoft.Net.Http.Headers.EntityTagHeaderValue("\"" + Convert.ToBase64String(hash) + "\"");
            return File(bytes, "image/jpeg", null, etag);
        }
    }
}
