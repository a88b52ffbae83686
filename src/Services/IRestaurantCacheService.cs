using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.WebKDS.Services
{
    // Contract for accessing cached restaurant configuration (currency, etc.).
    public interface IRestaurantCacheService
    {
        ICurrencySettings Currency { get; }
        /// <summary>
        /// Feeds the packedStatusOnCookingEnabled flag that changes how a processed item status
        /// maps.
        /// </summary>
        bool PackedStatusOnCookingEnabled { get; }
        bool DisplayRelativeNumberOfModifiers { get; }
        bool HasKitchenScreen(System.Guid kitchenId);
    }
}
