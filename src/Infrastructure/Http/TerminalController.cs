/*
 * Answers GET /api/terminal/info with the version from SettingsService, the host terminal's UI
 * culture name and the cache's DisplayRelativeNumberOfModifiers flag. Any exception while
 * gathering these values is logged and returned as a 500 with a generic message.
 */
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;
using Brarovo.Front.Api.WebKDS.Services;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    [ApiController]
    [Route("/api/terminal")]
    public class TerminalController : ControllerBase
    {
        private readonly SettingsService _settingsService;
        private readonly RestaurantCacheService _restaurantCache;

        /// <summary>
        /// Unlike ScreenSettingsController, this constructor stores its dependencies without null
        /// checks, so a null dependency fails only once GetInfo runs, where it lands in the 500
        /// branch.
        /// </summary>
        public TerminalController(SettingsService settingsService, RestaurantCacheService restaurantCache)
        {
            _settingsService = settingsService;
            _restaurantCache = restaurantCache;
        }

        [HttpGet("info")]
        public ActionResult<TerminalInfoResponse> GetInfo()
        {
            try
            {
                PluginContext.Log.Info("Get info");

                var response = new TerminalInfoResponse
                {
                    Version = _settingsService.GetVersion(),
                    Culture = PluginContext.Operations.GetHostTerminalSettings().UICulture.Name,
                    DisplayRelativeNumberOfModifiers = _restaurantCache.DisplayRelativeNumberOfModifiers,
                };

                return Ok(response);
            }
            catch (System.Exception ex)
            {
                PluginContext.Log.Error("Error while GetInfo", ex);
                return StatusCode(500, "Internal server error");
            }
        }
    }
}
