/*
 * Signs cooks in and out of a screen and reports who is signed in. Login turns the PIN into host
 * credentials and a user name, makes sure the browser holds a client session cookie, and stores
 * the session in CookSessionService under that cookie value and the screen code. Status and logout
 * look up the same cookie and screen pair. BumpController reads the same cookie and service, so a
 * session stored here is what its bumps run under.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;
using Brarovo.Front.Api.WebKDS.Services;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    /// <summary>
    /// Cook sign-in on a screen by PIN. The host checks the PIN; the session is kept per browser
    /// (cookie WebKdsCookSessionId) and screen, and its credentials go with that screen's bumps.
    /// </summary>
    [ApiController]
    [Route("/api/cook")]
    public class CookController : ControllerBase
    {
        private readonly CookSessionService _cookSessionService;

        public CookController(CookSessionService cookSessionService)
        {
            _cookSessionService = cookSessionService ?? throw new ArgumentNullException(nameof(cookSessionService));
        }

        [HttpPost("login")]
        public ActionResult<CookStatusResponse> Login([FromBody] CookAuthRequest request)
        {
            if (request == null || string.IsNullOrEmpty(request.ScreenCode))
            {
                return BadRequest(new { error = "Request body with a screen code is required" });
            }

            try
            {
                // An AuthenticationException from this call or later in the block becomes 401 with
                // IsAuthorized false.
                var credentials = PluginContext.Operations.GetCredentials(request.Pin);
                // The name is null when GetUser returns null; the session is stored all the same.
                var cookName = PluginContext.Operations.GetUser(credentials)?.Name;
                // A new id is made only when the cookie is missing or empty, so a browser keeps
                // one id across sign-ins and can hold sessions for several screens under it.
                if (!Request.Cookies.TryGetValue(CookSessionService.ClientSessionCookieName, out var clientSessionId) || string.IsNullOrEmpty(clientSessionId))
                {
                    // The "N" format gives 32 hex digits with no hyphens.
                    clientSessionId = Guid.NewGuid().ToString("N");
                    // HttpOnly hides the cookie from page scripts; with no expiry set it lasts
                    // only for the browser session.
                    Response.Cookies.Append(CookSessionService.ClientSessionCookieName, clientSessionId, new CookieOptions { HttpOnly = true });
                }

                // The same id keys the session whether it was just created or read from the
                // request.
                _cookSessionService.SetSession(clientSessionId, request.ScreenCode, cookName, credentials);
                return Ok(new CookStatusResponse { IsAuthorized = true, CookName = cookName });
            }
            catch (AuthenticationException ex)
            {
                PluginContext.Log.Warn($"Cook sign-in refused on screen {request.ScreenCode}: {ex.Message}");
                return StatusCode(401, new CookStatusResponse { IsAuthorized = false });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error while cook sign-in", ex);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("status")]
        public ActionResult<CookStatusResponse> GetStatus(string screenCode)
        {
            // A missing cookie passes a null id; IsAuthorized reflects only whether a session
            // exists.
            Request.Cookies.TryGetValue(CookSessionService.ClientSessionCookieName, out var clientSessionId);
            var session = _cookSessionService.GetSession(clientSessionId, screenCode);
            return Ok(new CookStatusResponse { IsAuthorized = session != null, CookName = session?.CookName });
        }

        [HttpPost("logout")]
        public ActionResult<CookStatusResponse> Logout([FromBody] CookAuthRequest request)
        {
            Request.Cookies.TryGetValue(CookSessionService.ClientSessionCookieName, out var clientSessionId);
            // A null body or missing cookie passes nulls to RemoveSession, and the answer is 200
            // with IsAuthorized false in every case.
            _cookSessionService.RemoveSession(clientSessionId, request?.ScreenCode);
            return Ok(new CookStatusResponse { IsAuthorized = false });
        }
    }
}
