/*
 * Reports, opens and closes a user's personal shift in the host by PIN. All three endpoints go
 * through Run, which turns the PIN into credentials, runs the given host operation and then reads
 * the shift state and user back from the host.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    /// <summary>
    /// A user's personal shift in the host, by PIN: its state, open and close.
    /// </summary>
    [ApiController]
    [Route("/api/personal-shift")]
    public class PersonalShiftController : ControllerBase
    {
        /// <summary>
        /// A do-nothing operation, so status only checks the PIN and reads the state back.
        /// </summary>
        [HttpPost("status")]
        public ActionResult<PersonalShiftStatusResponse> GetStatus([FromBody] PersonalShiftRequest request) =>
            Run(request, _ => { });

        [HttpPost("open")]
        public ActionResult<PersonalShiftStatusResponse> Open([FromBody] PersonalShiftRequest request) =>
            Run(request, PluginContext.Operations.OpenPersonalSession);

        [HttpPost("close")]
        public ActionResult<PersonalShiftStatusResponse> Close([FromBody] PersonalShiftRequest request) =>
            Run(request, PluginContext.Operations.ClosePersonalSession);

        private ActionResult<PersonalShiftStatusResponse> Run(PersonalShiftRequest request, Action<ICredentials> operation)
        {
            // A null body or empty PIN gives 400 before the host is called.
            if (string.IsNullOrEmpty(request?.Pin))
            {
                return BadRequest(new { error = "PIN is required" });
            }

            try
            {
                var credentials = PluginContext.Operations.GetCredentials(request.Pin);
                operation(credentials);
                // The user and shift state are read after the operation, so the answer shows its
                // effect as the host sees it rather than assuming open or close worked.
                var user = PluginContext.Operations.GetUser(credentials);
                return Ok(new PersonalShiftStatusResponse
                {
                    IsSessionOpen = PluginContext.Operations.IsPersonalSessionOpen(credentials),
                    UserName = user?.Name,
                    UserCode = user?.Code
                });
            }
            catch (AuthenticationException ex)
            {
                PluginContext.Log.Warn("Personal shift refused: " + ex.Message);
                // The host's message is only logged and the client gets a fixed text, whereas the
                // 403 below passes the exception message to the client.
                return StatusCode(401, new { error = "PIN not recognised" });
            }
            catch (PermissionDeniedException ex)
            {
                PluginContext.Log.Warn("Personal shift refused: " + ex.Message);
                return StatusCode(403, new { error = ex.Message });
            }
            catch (Exception ex)
            {
                // Any other failure, from the PIN lookup, the operation or the read-back, is
                // logged and gives a bare 500.
                PluginContext.Log.Error("Error while changing personal shift", ex);
                return StatusCode(500, "Internal server error");
            }
        }
    }
}
