using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Provides cooking place color resolution for kitchen sections.
    /// </summary>
    public interface ICookingPlaceColorProvider
    {
        /// <summary>
        /// Returns cooking place color string.
        /// </summary>
        string GetColor(IRestaurantSection kitchen, bool showCookingPlaceColor);
    }
}
