using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Reads the cooking-place color (<see cref="IRestaurantSection"/>.<see cref="IRestaurantSection.KitchenColor"/>)
    /// from the source object and formats it as uppercase <c>"#RRGGBB"</c> without the alpha channel.
    /// </summary>
    public class CookingPlaceColorProvider : ICookingPlaceColorProvider
    {
        /// <inheritdoc />
        public string GetColor(IRestaurantSection kitchen, bool showCookingPlaceColor)
        {
            // Returns null when colours are turned off or the section has no kitchen colour, so
            // callers can omit the colour.
            if (!showCookingPlaceColor || kitchen?.KitchenColor == null)
            {
                return null;
            }

            Color color = kitchen.KitchenColor.Value;
            // Alpha is dropped; for example R=255, G=128, B=0 gives "#FF8000".
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
