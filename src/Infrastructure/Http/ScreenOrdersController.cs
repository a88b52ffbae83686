using System;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    /// <summary>
    /// Serves a screen's order list as last built. The hub only tells screens which codes
    /// changed, so each screen fetches its list here.
    /// </summary>
    [ApiController]
    [Route("/api/screen-orders")]
    public class ScreenOrdersController : ControllerBase
    {
        private readonly IScreenUpdateService _screenUpdateService;

        public ScreenOrdersController(IScreenUpdateService screenUpdateService)
        {
            _screenUpdateService = screenUpdateService ?? throw new ArgumentNullException(nameof(screenUpdateService));
        }

        [HttpGet("{code}")]
        public ActionResult<WebKDSScreen> GetOrders(string code)
        {
            try
            {
                if (!_screenUpdateService.CachedOrders.TryGetValue(code, out var screen) || screen == null)
                {
                    return NotFound(new { error = "Screen not found" });
                }

                return Ok(screen);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error while GetOrders", ex);
                return StatusCode(500, "Internal server error");
            }
        }
    }
}
