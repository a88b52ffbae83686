/*
 * Serves the screen settings endpoint and the toggle-active endpoint for KDS screens. GetSettings
 * reads the cached settings, finds the screen by its code and looks up the screen's optional role
 * by RoleGuid. It then builds a ScreenSettingsResponse in which most display values come from the
 * role's Display when a role exists, and otherwise from the screen or a hard-coded default; course
 * names, supported sort modes and header templates come from the injected services and resolvers.
 * ToggleActive passes the screen code and flag to ScreenActivityService and maps the boolean
 * result to 200 or 404. Both actions log any exception and answer it with a 500 and a generic
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Services.Sorting;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    [ApiController]
    [Route("/api/screen-settings")]
    public class ScreenSettingsController : ControllerBase
    {
        private readonly SettingsService _settingsService;
        private readonly RestaurantCacheService _restaurantCache;
        private readonly KdsLocalizationProvider _localization;
        private readonly ScreenActivityService _screenActivityService;
        /// <summary>
        /// Only asked for the list of supported sort modes; the chosen mode and its parameters come
        /// from SortDefaults.
        /// </summary>
        private readonly SortingEngine _sortingEngine;

        /// <summary>
        /// All five dependencies are required: a null one throws ArgumentNullException at
        /// construction, so the actions never null-check them.
        /// </summary>
        public ScreenSettingsController(
            SettingsService settingsService,
            RestaurantCacheService restaurantCache,
            KdsLocalizationProvider localization,
            ScreenActivityService screenActivityService,
            SortingEngine sortingEngine)
        {
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _restaurantCache = restaurantCache ?? throw new ArgumentNullException(nameof(restaurantCache));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _screenActivityService = screenActivityService ?? throw new ArgumentNullException(nameof(screenActivityService));
            _sortingEngine = sortingEngine ?? throw new ArgumentNullException(nameof(sortingEngine));
        }

        [HttpGet("{code}")]
        public ActionResult<ScreenSettingsResponse> GetSettings(string code)
        {
            try
            {
                // May yield null; every access below goes through ?., so a missing snapshot or
                // screen list ends in the 404 branch instead of throwing.
                var settings = _settingsService.GetCached();

                PluginContext.Log.Info("Get settings for " + code);

                // Find screen by code
                var screen = settings?.Screens?.FirstOrDefault(s => s.Code == code);

                // The code comparison above is ordinal and case-sensitive, so "Grill" does not
                // match "grill", and when codes repeat the first match wins.
                if (screen == null)
                {
                    PluginContext.Log.Info($"Screen {code} not found!");
                    return StatusCode(404, $"Screen {code} not found!");
                }

                // Course names are the same for every screen because they depend only on the
                // restaurant cache and the localization provider.
                var courseNames = GetCourseNames();

                // Role is optional (screen may have no role bound)
                var role = GetRole(screen, settings);
                // A missing role is not an error: it is logged as a warning, and every role-based
                // field below falls back.
                if (role != null)
                {
                    PluginContext.Log.Info($"Role resolved for screen {code}: {role.Name} ({screen.RoleGuid})");
                }
                else
                {
                    PluginContext.Log.Warn($"Role not found for screen {code} (RoleGuid={screen.RoleGuid}), using defaults");
                }

                // Comparing with true turns a null settings object or a null Terminal into false.
                var cookModeEnabled = settings?.Terminal?.CookModeEnabled == true;

                // role?.Display passes null when no role is bound, which leaves SortDefaults to
                // choose the mode and its parameters.
                var sortMode = SortDefaults.GetSortOrderMode(role?.Display);
                var sortModeParams = SortDefaults.GetSortOrderParams(role?.Display);

                var supportedModes = _sortingEngine.GetSupportedModeInfos();

                // For a screen with no role, ShowGuestsCount is 2, ShowTableNumber and ShowWaiter
                // are 1, and the dish-guest, comment, order-comment, payment, external-number and
                // origin-name flags are true, while the remaining role flags are false. When a
                // role exists but its ViewMode is null, the screen's ViewMode is used before
                // ToContractValue converts it.
                return Ok(new ScreenSettingsResponse
                {
                    // Screen fields
                    Code = code,
                    Name = screen.Name,
                    // View mode comes from the screen's role (KdsRoleDto.Display).
                    // Screen-level ViewMode remains the fallback when no role is bound.
                    ViewMode = (role?.Display.ViewMode ?? screen.ViewMode).ToContractValue(),
                    SoundSettings = role?.Display.SoundSettings ?? screen.SoundSettings,
                    OrderStatusPredicatesEnabled = screen.HasOrderStatusPredicates,
                    ShowVisualChanges = role?.Display.ShowVisualChanges ?? false,
                    KeyboardNavigationEnabled = screen.KeyboardNavigationEnabled,
                    CourseNames = courseNames,

                    // Role display settings (from role or defaults)
                    ShowGuestsCount = role?.Display.ShowGuestsCount ?? 2,
                    ShowDishGuest = role?.Display.ShowDishGuest ?? true,
                    BumpUnpaidOrders = screen.BumpUnpaidOrders,
                    ShowComment = role?.Display.ShowComment ?? true,
                    ShowOrderComment = role?.Display.ShowOrderComment ?? true,
                    ShowPaymentStatus = role?.Display.ShowPaymentStatus ?? true,
                    ShowExternalNumber = role?.Display.ShowExternalNumber ?? true,
                    ShowOriginName = role?.Display.ShowOriginName ?? true,
                    ShowTableNumber = role?.Display.ShowTableNumber ?? 1,
                    ShowWaiter = role?.Display.ShowWaiter ?? 1,
                    RelativeModifierAmount = role?.Display.RelativeModifierAmount ?? false,

                    // Cook mode
                    CookModeEnabled = cookModeEnabled,

                    // Additional settings
                    ShowCookingPlaceColor = role?.Display.ShowCookingPlaceColor ?? false,
                    ShowOrderType = role?.Display.ShowOrderType ?? false,
                    ShowDeliveryTime = role?.Display.ShowDeliveryTime ?? false,
                    ShowDirectTimer = role?.Display.ShowDirectTimer ?? false,

                    // Order sorting
                    SortOrderMode = sortMode,
                    SortOrderParams = sortModeParams,
                    SupportedSortModes = supportedModes,

                    // HTML header templates, resolved with per-role fallback.
                    OrderHeaderRegular = OrderHeaderResolver.ResolveRegular(settings, role),
                    OrderHeaderDelivery = OrderHeaderResolver.ResolveDelivery(settings, role),
                });
            }
            catch (Exception ex)
            {
                // Failures from the services or the resolvers are handled the same way here; the
                // 500 body carries no exception details.
                PluginContext.Log.Error("Error while GetSettings", ex);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPost("{screenCode}/toggle-active")]
        public ActionResult ToggleActive(string screenCode, [FromBody] ToggleActiveRequest request)
        {
            try
            {
                // The log runs before the null check, hence request?.Active, which prints an empty
                // value instead of throwing when the body is missing.
                PluginContext.Log.Info($"ToggleActive request: screenCode={screenCode}, active={request?.Active}");

                if (request == null)
                {
                    return BadRequest(new { error = "Request body is required" });
                }

                // A false result is treated as an unknown screen and answered with 404; true
                // yields an empty 200.
                var result = _screenActivityService.ToggleScreenActive(screenCode, request.Active);

                if (!result)
                {
                    PluginContext.Log.Warn($"ToggleActive: Screen '{screenCode}' not found.");
                    return NotFound(new { error = "Screen not found" });
                }

                return Ok();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error while ToggleActive", ex);
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Combines the cache's custom course names with localized names through the provider, once
        /// per GetSettings request.
        /// </summary>
        private Dictionary<string, string> GetCourseNames()
        {
            return _localization.BuildCourseNames(_restaurantCache.CourseCustomNames);
        }

        /// <summary>
        /// Returns null when the screen has no RoleGuid, when the settings have no role map, or
        /// when the map has no entry for that GUID.
        /// </summary>
        private static KdsRoleDto GetRole(KdsScreenDto screen, KdsSettingsData settings)
        {
            if (screen?.RoleGuid == null || settings?.Roles == null)
            {
                return null;
            }

            // TryGetValue leaves role null when the key is absent, so its boolean result can be
            // ignored.
            settings.Roles.TryGetValue(screen.RoleGuid.Value, out var role);
            return role;
        }
    }
}
