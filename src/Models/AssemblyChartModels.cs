using Newtonsoft.Json;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>Lightweight product reference for assembly chart response.</summary>
    public class AssemblyChartProductRefDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SizeId { get; set; }
        public string SizeName { get; set; }
        public string CookingPlaceTypeId { get; set; }
        public string CookingPlaceTypeName { get; set; }
        public string CookingTimeNormal { get; set; }
        public string CookingTimePeak { get; set; }
        /// <summary>
        /// Minute counterparts of the string cooking times; null when a minute value is not
        /// present.
        /// </summary>
        public int? CookingTimeNormalMinutes { get; set; }
        public int? CookingTimePeakMinutes { get; set; }
        public bool UsesDefaultCookingTime { get; set; }
    }

    /// <summary>Assembly chart result item (ingredient / sub-recipe).</summary>
    public class AssemblyChartItemDto
    {
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public string MeasuringUnitName { get; set; }
        public decimal AmountIn { get; set; }
        public decimal AmountMiddle { get; set; }
        public decimal AmountOut { get; set; }
        public string ProductSizeId { get; set; }
        public string ProductSizeName { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Nested chart for a sub-recipe ingredient; may recurse through further SubChart levels.
        /// </summary>
        public AssemblyChartDto SubChart { get; set; }
    }

    /// <summary>Nutritional values (fats, proteins, carbohydrates, caloricity).</summary>
    public class FoodValueDto
    {
        public decimal Fat { get; set; }
        public decimal Protein { get; set; }
        public decimal Carbohydrate { get; set; }
        public decimal Caloricity { get; set; }

        /// <summary>
        /// Kept out of JSON so the client sees only the four figures; an all-zero value reads as
        /// empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => Fat == 0 && Protein == 0 && Carbohydrate == 0 && Caloricity == 0;
    }

    /// <summary>Allergen group with code and name.</summary>
    public class AllergenGroupDto
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Per-modifier assembly chart, quantity, nutritional values, and allergens.</summary>
    public class ModifierChartDto
    {
        public string ModifierId { get; set; }
        public string ModifierName { get; set; }
        public decimal Quantity { get; set; }
        public AssemblyChartDto AssemblyChart { get; set; }
        public FoodValueDto FoodValue { get; set; }
    }

    /// <summary>Assembly chart version details (date range, amount, technology, image, items).</summary>
    public class AssemblyChartDto
    {
        /// <summary>Returns a shallow copy of this DTO with the given <see cref="ImageUrl"/> — each version may have its own opaque <c>imageId</c>.</summary>
        internal AssemblyChartDto WithImageUrl(string imageUrl)
        {
            // MemberwiseClone is shallow: the clone shares Items and ProductSizeAssemblyStrategy
            // with the source, so mutating those lists affects both.
            var clone = (AssemblyChartDto)MemberwiseClone();
            // Only the clone gets the new URL, so one cached chart can be served under several
            // version-specific image URLs.
            clone.ImageUrl = imageUrl;
            return clone;
        }

        public string Id { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
        public bool IsActive { get; set; }
        public decimal AssembledAmount { get; set; }
        public string AssembledAmountUnit { get; set; }
        public string TechnologyDescription { get; set; }
        public string Description { get; set; }
        public string Appearance { get; set; }
        public string Organoleptic { get; set; }
        public string OutputComment { get; set; }
        public bool HasImage { get; set; }
        public string ImageId { get; set; }
        public string ImageUrl { get; set; }
        public ProductSizeAssemblyStrategyDto ProductSizeAssemblyStrategy { get; set; }
        public List<AssemblyChartItemDto> Items { get; set; }
    }

    /// <summary>GET /sales/open/{orderId}/item/{itemId}/assemblyChart response.</summary>
    public class AssemblyChartDetailsResponse
    {
        /// <summary>True when cached content is being served because a fresh refresh exceeded the kiosk response budget.</summary>
        public bool IsStale { get; set; }
        /// <summary>True when one or more nested product charts were omitted from a partially resolved selected version.</summary>
        public bool IsPartial { get; set; }
        /// <summary>Populated only when <see cref="IsStale"/> or <see cref="IsPartial"/> is true; HTTP 200 remains the default.</summary>
        public string RefreshError { get; set; }
        /// <summary>
        /// Echo of the request route identifiers so the client can match the response to its order
        /// item.
        /// </summary>
        public string OrderId { get; set; }
        public string ItemId { get; set; }
        /// <summary>False is authoritative "no recipe exists"; independent Rms-unavailable states remain true.</summary>
        public bool HasAnyAssemblyCharts { get; set; }
        public AssemblyChartProductRefDto Product { get; set; }
        public AssemblyChartDto AssemblyChart { get; set; }
        public FoodValueDto FoodValue { get; set; }
        /// <summary>
        /// Distinguishes "allergens not loaded" from a loaded but empty Allergens list.
        /// </summary>
        public bool AllergensLoaded { get; set; }
        public List<AllergenGroupDto> Allergens { get; set; }
        /// <summary>Per-modifier assembly charts that have content (instructions or sub-items).</summary>
        public List<ModifierChartDto> ModifierCharts { get; set; }
        /// <summary>
        /// Defaults to true so a response built without touching this flag reports the recipes API
        /// as available.
        /// </summary>
        public bool RecipesApiAvailable { get; set; } = true;
    }

    /// <summary>Lightweight version summary without instructions and full item bodies.</summary>
    public class AssemblyChartVersionSummary
    {
        public string Id { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
        public bool IsActive { get; set; }
        public decimal AssembledAmount { get; set; }
        public bool HasImage { get; set; }
        public string ImageId { get; set; }
        public ProductSizeAssemblyStrategyDto ProductSizeAssemblyStrategy { get; set; }
        /// <summary>
        /// Count only, since summaries omit full item bodies to keep the versions list light.
        /// </summary>
        public int ItemsCount { get; set; }
    }

    /// <summary>GET /sales/open/{orderId}/item/{itemId}/assemblyChart/versions response.</summary>
    public class AssemblyChartVersionsResponse
    {
        /// <summary>True when stale cached versions are served after the fresh refresh exceeded the kiosk response budget.</summary>
        public bool IsStale { get; set; }
        /// <summary>True when one or more nested product chart references were omitted from a partially resolved version list.</summary>
        public bool IsPartial { get; set; }
        /// <summary>Populated only when <see cref="IsStale"/> or <see cref="IsPartial"/> is true; HTTP 200 remains the default.</summary>
        public string RefreshError { get; set; }
        public string OrderId { get; set; }
        public string ItemId { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public List<AssemblyChartVersionSummary> Versions { get; set; }
        /// <summary>
        /// Defaults to true, matching the details response.
        /// </summary>
        public bool RecipesApiAvailable { get; set; } = true;
    }

    /// <summary>Error response for assembly chart endpoints.</summary>
    internal class ErrorResponse
    {
        /// <summary>
        /// Single error text or code for the assembly chart endpoints.
        /// </summary>
        public string Error { get; set; }
    }
}
