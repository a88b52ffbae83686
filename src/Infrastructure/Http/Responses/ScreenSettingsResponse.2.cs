/*
 * Carries one screen's display settings to the client; ScreenSettingsController fills every
 * property, taking most of them from the screen's role and using fixed fallbacks when no role
 * resolves.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses
{
    public class ScreenSettingsResponse
    {
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Typed as object so that either the role's or the screen's sound settings can be passed
        /// through unchanged.
        /// </summary>
        public object SoundSettings { get; set; }
        public bool OrderStatusPredicatesEnabled { get; set; }
        public bool ShowVisualChanges { get; set; }
        public bool KeyboardNavigationEnabled { get; set; }
        public Dictionary<string, string> CourseNames { get; set; }
        public int ShowGuestsCount { get; set; }
        public bool ShowDishGuest { get; set; }
        public bool BumpUnpaidOrders { get; set; }
        public bool ShowComment { get; set; }
        public bool ShowOrderComment { get; set; }
        public bool ShowPaymentStatus { get; set; }
        public bool ShowExternalNumber { get; set; }
        public bool ShowOriginName { get; set; }
        /// <summary>
        /// Defaults to 1, the same value the controller falls back to when no role is found.
        /// </summary>
        public int ShowTableNumber { get; set; } = 1;
        public int ShowWaiter { get; set; } = 1;
        public bool ShowGuestInfo { get; set; }
        public bool RelativeModifierAmount { get; set; }
        public bool CookModeEnabled { get; set; }
    }
}
