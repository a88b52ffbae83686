using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Converts a RestaurantSection.KitchenColor into an HTML hex string.
    /// Uses the API's Color DTO - no P/Invoke or <c>unsafe</c> code.
    /// </summary>
    public class CookingPlaceColorProvider : ICookingPlaceColorProvider
    {
        public string GetColor(IRestaurantSection kitchen, bool showCookingPlaceColor)
        {
            // Null means no colour, either because the screen turns colours off or because the
            // section has none.
            if (!showCookingPlaceColor || kitchen?.KitchenColor == null)
            {
                return null;
            }

            var color = kitchen.KitchenColor.Value;
            // For example, R=255, G=128, B=0 gives "#FF8000". Alpha is not included.
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
