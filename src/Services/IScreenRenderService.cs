using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Storage;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Projection for one screen; the skip filter removes direct skipped item groups as well as
    /// synthetic unit items.
    /// </summary>
    public interface IScreenRenderService
    {
        /// <summary>
        /// Projects an order for a specific screen.
        /// Calculates display metrics: CookingTime, OrderDelay, KitchenText status, Effective status.
        /// </summary>
        KitchenOrder ProjectOrderForScreen(KitchenOrder sourceOrder, KdsScreenDto screen);

        /// <summary>
        /// Icon-only tickets do not render a unit-kitchen synthetic, so skip-item filtering must also
        /// remove direct skipped item groups. Sparse screens are also eligible, but their empty synthetic
        /// unit is removed by ScreenMaterializationService; this matching filter removes the selected direct
        /// groups validated against that same synthetic unit, leaving no surviving items.
        /// </summary>
        void ApplySkipItemsFilter(
            KitchenOrder order,
            List<BumpItemRecord> screenSkipItems
        );
    }
}
