/*
 * Serves per-screen KDS settings and switches a screen's active state over HTTP. GetSettings looks
 * up the screen in the cached settings by code and resolves its role from the settings' role map.
 * It then builds the response from the role's display options, using the screen's own values or
 * fixed defaults when no role resolves. ToggleActive passes the request to ScreenActivityService
 * and turns its boolean result into 200 or 404. Both actions log any exception and answer it with
 * a generic 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Models;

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
        /// Rejects null dependencies at construction, so the actions can use the fields without
        /// checking them.
        /// </summary>
        public ScreenSettingsController(
            SettingsService settingsService,
            RestaurantCacheService restaurantCache,
            KdsLocalizationProvider localization,
            ScreenActivityService screenActivityService)
        {
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _restaurantCache = restaurantCache ?? throw new ArgumentNullException(nameof(restaurantCache));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _screenActivityService = screenActivityService ?? throw new ArgumentNullException(nameof(screenActivityService));
        }

        [HttpGet("{code}")]
        public ActionResult<ScreenSettingsResponse> GetSettings(string code)
        {
            try
            {
                // The cached settings may be null; the null-conditional chain below then yields a
                // 404 rather than throwing.
                var settings = _settingsService.GetCached();

                PluginContext.Log.Info($"Get settings for {code}");
                // Codes are matched exactly and case-sensitively; if two screens share a code, the
                // first one in the list wins.
                var screen = settings?.Screens?.FirstOrDefault(s => s.Code == code);
                if (screen == null)
                {
                    PluginContext.Log.Info($"Screen {code} not found!");
                    return StatusCode(404, $"Screen {code} not found!");
                }

                var courseNames = GetCourseNames();
                // A null role is not an error: every role-driven field below falls back, e.g.
                // ShowGuestsCount becomes 2 and ShowVisualChanges becomes false.
                var role = GetRole(screen, settings);
                if (role != null)
                    PluginContext.Log.Info($"Role resolved for screen {code}: {role.Name} ({screen.RoleGuid})");
                else
                    PluginContext.Log.Warn($"Role not found for screen {code} (RoleGuid={screen.RoleGuid}), using defaults");
                // Cook mode comes from the terminal-wide settings, not from the screen or role,
                // and is off when the terminal section is absent.
                var cookModeActive = settings?.Terminal?.CookModeEnabled ?? false;
                // Only SoundSettings falls back to the screen's own value; the other role-driven
                // fields fall back to fixed defaults.
                return Ok(new ScreenSettingsResponse
                {
                    Code = code,
                    Name = screen.Name,
                    SoundSettings = role?.Display.SoundSettings ?? screen.SoundSettings,
                    OrderStatusPredicatesEnabled = screen.HasOrderStatusPredicates,
                    ShowVisualChanges = role?.Display.ShowVisualChanges ?? false,
                    KeyboardNavigationEnabled = screen.KeyboardNavigationEnabled,
                    CourseNames = courseNames,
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
                    ShowGuestInfo = role?.Display.ShowGuestInfo ?? true,
                    RelativeModifierAmount = role?.Display.RelativeModifierAmount ?? false,
                    CookModeEnabled = cookModeActive
                });
            }
            catch (Exception e)
            {
                // Any failure, including in the course-name or role lookup, returns 500 with a
                // fixed message; the details go only to the log.
                PluginContext.Log.Error("Error while GetSettings", e);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPost("{screenCode}/toggle-active")]
        public ActionResult ToggleActive(string screenCode, [FromBody] ToggleActiveRequest request)
        {
            try
            {
                // Logged before the null check, hence request?.Active.
                PluginContext.Log.Info($"ToggleActive request: screenCode={screenCode}, active={request?.Active}");

                if (request == null)
                {
                    // A missing body gives 400 before the service is consulted.
                    return BadRequest(new { message = "Request body is required" });
                }

                // A false result is treated as an unknown screen and answered with 404.
                bool success = _screenActivityService.ToggleScreenActive(screenCode, request.Active);

                if (!success)
                {
                    PluginContext.Log.Warn($"ToggleActive: Screen '{screenCode}' not found.");
                    return NotFound(new { message = "Screen not found" });
                }

                return Ok();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error while ToggleActive", e);
                return StatusCode(500, "Internal server error");
            }
        }

        private Dictionary<string, string> GetCourseNames()
        {
            // Builds the code-to-name map sent as CourseNames from the restaurant's cached custom
            // course names.
            return _localization.BuildCourseNames(_restaurantCache.CourseCustomNames);
        }

        private static KdsRoleDto GetRole(KdsScreenDto screen, KdsSettingsData settings)
        {
            // Returns null when the screen has no role id or the settings carry no role map, which
            // GetSettings treats as "use defaults".
            if (screen?.RoleGuid == null || settings?.Roles == null)
                return null;

            // An id that is absent from the map leaves role null, the same outcome as having no
            // role assigned.
            settings.Roles.TryGetValue(screen.RoleGuid.Value, out var role);
            return role;
        }
    }
}
