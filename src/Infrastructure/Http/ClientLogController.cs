/*
 * Accepts log entries posted by screens and writes each through ClientLogger, choosing Error or
 * Info by the request's own IsError check and passing the client's timestamp through unchanged.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.WebKDS.Hubs;
using Brarovo.Front.Api.WebKDS.Log;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    /// <summary>Writes what a screen reports to the client log (webkdsClient.log).</summary>
    [ApiController]
    [Route("/api/log")]
    public class ClientLogController : ControllerBase
    {
        private readonly ClientLogger _clientLogger;

        public ClientLogController(ClientLogger clientLogger)
        {
            _clientLogger = clientLogger ?? throw new ArgumentNullException(nameof(clientLogger));
        }

        [HttpPost]
        public ActionResult Post([FromBody] LogRequest request)
        {
            // A null body gives 400 and nothing is logged.
            if (request == null)
            {
                return BadRequest(new { error = "Request body is required" });
            }

            // Only entries IsError flags go to Error; every other entry, whatever level it claims,
            // is written as Info.
            if (request.IsError())
                _clientLogger.Error(request.Data, request.Time);
            else
                _clientLogger.Info(request.Data, request.Time);
            return Ok();
        }
    }
}
