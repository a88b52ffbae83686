using Microsoft.AspNetCore.Mvc;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    /// <summary>
    /// Answers GET /api (the "mex" route of the start-up) with the plug-in's name and version.
    /// Reached by the conventional route, so it has no attribute routing.
    /// </summary>
    public class MexController : ControllerBase
    {
        [HttpGet]
        public IActionResult Get()
        {
            return Ok(new { name = ThisAssembly.AssemblyTitle, version = ThisAssembly.AssemblyInformationalVersion });
        }
    }
}
