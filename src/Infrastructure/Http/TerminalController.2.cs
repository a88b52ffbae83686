/*
 * Exposes terminal-level info over HTTP: the plugin version from SettingsService, the host
 * terminal's UI culture name and the restaurant-cached flag for relative modifier counts. Any
 * exception raised while building the response is logged and answered with a 500.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    [ApiController]
    [Route("/api/terminal")]
    public class TerminalController : ControllerBase
    {
        private readonly SettingsService _settingsService;
        private readonly RestaurantCacheService _restaurantCache;
        public TerminalController(SettingsService settingsService, RestaurantCacheService restaurantCache)
        {
            _settingsService = settingsService;
            _restaurantCache = restaurantCache;
        }

        [HttpGet("info")]
        public ActionResult<TerminalInfoResponse> GetInfo()
        {
            try {
                PluginContext.Log.Info("Get info");
                // Culture sends only the culture name, such as "ru-RU", read from the host
                // settings on every call.
                return Ok(new TerminalInfoResponse
                {
                    Version = _settingsService.GetVersion(),
                    Culture = PluginContext.Operations.GetHostTerminalSettings().UICulture.Name,
                    DisplayRelativeNumberOfModifiers = _restaurantCache.DisplayRelativeNumberOfModifiers
                });
            }
            catch (Exception e)
            {
                // The client receives only the generic message; the exception goes to the plugin
                // log.
                PluginContext.Log.Error("Error while GetInfo", e);
                return StatusCode(500, "Internal server error");
            }
        }
    }
}
