/*
 * Response body that ScreenSettingsController.GetSettings fills for one screen. It merges the
 * screen's own fields, the role's display settings or fixed fallbacks, the terminal-wide cook mode
 * flag, the sorting choices and the resolved HTML header templates. The controller assigns every
 * property on each successful request, so the initializers on ShowTableNumber and ShowWaiter
 * matter only when the object is built somewhere else.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.WebKDS.Services.Sorting;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses
{
    /// <summary>
    /// Screen settings response - combines screen and role settings
    /// </summary>
    public class ScreenSettingsResponse
    {
        // Screen fields
        public string Code { get; set; }
        public string Name { get; set; }
        public string ViewMode { get; set; }
        /// <summary>
        /// Typed as object so it can hold whichever sound settings value the role supplies or,
        /// failing that, the screen supplies.
        /// </summary>
        public object SoundSettings { get; set; }
        public bool OrderStatusPredicatesEnabled { get; set; }
        public bool ShowVisualChanges { get; set; }
        public bool KeyboardNavigationEnabled { get; set; }

        // Course names
        public Dictionary<string, string> CourseNames { get; set; }

        // Role display settings
        public int ShowGuestsCount { get; set; }
        public bool ShowDishGuest { get; set; }
        /// <summary>
        /// Listed with the role settings, but the controller takes it from the screen itself, not
        /// from the role.
        /// </summary>
        public bool BumpUnpaidOrders { get; set; }
        public bool ShowComment { get; set; }
        public bool ShowOrderComment { get; set; }
        public bool ShowPaymentStatus { get; set; }
        public bool ShowExternalNumber { get; set; }
        public bool ShowOriginName { get; set; }
        /// <summary>
        /// An int rather than a bool; the controller also falls back to 1 when no role is bound,
        /// matching this initializer.
        /// </summary>
        public int ShowTableNumber { get; set; } = 1;
        public int ShowWaiter { get; set; } = 1;
        public bool RelativeModifierAmount { get; set; }

        // Cook mode: global terminal setting
        public bool CookModeEnabled { get; set; }

        // Additional settings
        public bool ShowCookingPlaceColor { get; set; }
        public bool ShowOrderType { get; set; }
        public bool ShowDeliveryTime { get; set; }
        public bool ShowDirectTimer { get; set; }

        // Order sorting
        public string SortOrderMode { get; set; }
        public string SortOrderParams { get; set; }
        public List<SortModeInfo> SupportedSortModes { get; set; }

        // HTML order headers, resolved with per-role fallback.
        public JToken OrderHeaderRegular { get; set; }
        public JToken OrderHeaderDelivery { get; set; }
    }
}
