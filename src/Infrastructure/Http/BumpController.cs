/*
 * Turns screen requests to bump an item, modifier, order or course into calls on
 * FrontEventService, answers whether a bump would be blocked, and undoes actions. Each bump
 * endpoint hands its ids and a closure to the shared Bump helper. Bump checks the input, then gets
 * the cook's credentials through TryGetCredentials, then asks for a block reason, and only then
 * runs the closure. Undo uses the same credential lookup and lets UndoAction decide the result.
 * The lookup reads the session cookie, CookSessionService and the cached settings of
 * SettingsService, so cook sessions set by CookController are what these calls run under.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;
using Brarovo.Front.Api.WebKDS.Services;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http
{
    /// <summary>
    /// Bumps and undo from a screen. They run with the credentials of the cook signed in on that
    /// screen; with cook mode on, a screen without a signed-in cook is refused. A bump the payment
    /// rule blocks is refused with its reason.
    /// </summary>
    [ApiController]
    [Route("/api/bump")]
    public class BumpController : ControllerBase
    {
        private readonly FrontEventService _frontEventService;
        private readonly CookSessionService _cookSessionService;
        private readonly SettingsService _settingsService;

        public BumpController(FrontEventService frontEventService, CookSessionService cookSessionService, SettingsService settingsService)
        {
            _frontEventService = frontEventService ?? throw new ArgumentNullException(nameof(frontEventService));
            _cookSessionService = cookSessionService ?? throw new ArgumentNullException(nameof(cookSessionService));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        /// <summary>
        /// The lambda reads request without ?. because Bump runs it only after it has answered 400
        /// for a null body or a missing order id.
        /// </summary>
        [HttpPost("item")]
        public ActionResult BumpItem([FromBody] BumpEvent request) =>
            Bump(request?.ScreenCode, request?.OrderId, request?.ItemId, null,
                credentials => _frontEventService.BumpItem(request.OrderId, request.ItemId, request.ScreenCode, credentials));

        /// <summary>ItemId carries the modifier's id.</summary>
        [HttpPost("modifier")]
        public ActionResult BumpModifier([FromBody] BumpEvent request) =>
            Bump(request?.ScreenCode, request?.OrderId, null, request?.ItemId,
                credentials => _frontEventService.BumpModifier(request.OrderId, request.ItemId, request.ScreenCode, credentials));

        /// <summary>
        /// Item and modifier ids are passed as null, so the block rule is checked for the order as
        /// a whole.
        /// </summary>
        [HttpPost("order")]
        public ActionResult BumpOrder([FromBody] BumpEvent request) =>
            Bump(request?.ScreenCode, request?.OrderId, null, null,
                credentials => _frontEventService.BumpOrder(request.OrderId, request.ScreenCode, credentials));

        /// <summary>
        /// The block check is made at order level; CourseNumber reaches only the bump itself, not
        /// GetBumpBlockReason.
        /// </summary>
        [HttpPost("course")]
        public ActionResult BumpCourse([FromBody] BumpCourseRequest request) =>
            Bump(request?.ScreenCode, request?.OrderId, null, null,
                credentials => _frontEventService.BumpCourse(request.OrderId, request.CourseNumber, request.ScreenCode, credentials));

        /// <summary>Why a bump would be blocked; the reason is null when it is allowed.</summary>
        [HttpGet("block-reason")]
        public ActionResult GetBlockReason(Guid orderId, string screenCode, Guid? itemId = null, Guid? modifierId = null)
        {
            // An allowed bump still answers 200, with reason null, so the client must read the
            // reason field rather than the status code.
            return Ok(new { reason = _frontEventService.GetBumpBlockReason(orderId, screenCode, itemId, modifierId) });
        }

        [HttpPost("undo")]
        public ActionResult<UndoResponse> Undo([FromBody] UndoRequest request)
        {
            // A null body gets 400 with NULL_REQUEST before ScreenCode is read.
            if (request == null)
            {
                return BadRequest(new UndoResponse { Success = false, ErrorMessage = UndoErrorCodes.NULL_REQUEST });
            }

            // With cook mode off and nobody signed in, this passes and credentials stay null, so
            // UndoAction receives null credentials.
            if (!TryGetCredentials(request.ScreenCode, out var credentials))
            {
                return StatusCode(401, new UndoResponse { OrderId = request.OrderId, Success = false, ErrorMessage = UndoErrorCodes.COOK_AUTH_REQUIRED });
            }

            // Only the two exception types below are caught here; any other exception leaves the
            // action unhandled.
            try
            {
                var response = _frontEventService.UndoAction(request, credentials);
                // A failure the service reports in the response rather than by throwing becomes
                // 409 with that same response as the body.
                return response.Success ? Ok(response) : (ActionResult<UndoResponse>)StatusCode(409, response);
            }
            catch (PermissionDeniedException ex)
            {
                PluginContext.Log.Warn("Undo refused: " + ex.Message);
                return StatusCode(403, new UndoResponse { OrderId = request.OrderId, Success = false, ErrorMessage = UndoErrorCodes.PERMISSION_DENIED });
            }
            catch (MultiWorkshopException ex)
            {
                PluginContext.Log.Warn("Undo refused: " + ex.Message);
                // Answers 409 but puts PERMISSION_DENIED in the body; the exception's own message
                // is only logged.
                return StatusCode(409, new UndoResponse { OrderId = request.OrderId, Success = false, ErrorMessage = UndoErrorCodes.PERMISSION_DENIED });
            }
        }

        /// <summary>
        /// The order of steps is fixed: missing order id or screen code gives 400, refused
        /// credentials give 401, a block reason gives 409 BUMP_BLOCKED, otherwise the bump runs and
        /// gives 200. Because the block check comes first, a blocked bump never reaches
        /// FrontEventService. Exceptions from both the check and the bump map to 403 (with
        /// message), 409 or a logged 500.
        /// </summary>
        private ActionResult Bump(string screenCode, Guid? orderId, Guid? itemId, Guid? modifierId, Action<ICredentials> bump)
        {
            if (orderId == null || string.IsNullOrEmpty(screenCode))
            {
                return BadRequest(new { error = "Request body with a screen code is required" });
            }

            if (!TryGetCredentials(screenCode, out var credentials))
            {
                return StatusCode(401, new { error = UndoErrorCodes.COOK_AUTH_REQUIRED.ToString() });
            }

            try
            {
                // The ids choose the level of the check: for an item bump itemId is set, for a
                // modifier bump itemId is null and modifierId carries request.ItemId, for order
                // and course bumps both are null.
                var reason = _frontEventService.GetBumpBlockReason(orderId.Value, screenCode, itemId, modifierId);
                if (reason != null)
                {
                    return StatusCode(409, new { error = "BUMP_BLOCKED", reason });
                }

                bump(credentials);
                return Ok();
            }
            catch (PermissionDeniedException ex)
            {
                PluginContext.Log.Warn("Bump refused: " + ex.Message);
                return StatusCode(403, new { error = UndoErrorCodes.PERMISSION_DENIED.ToString(), message = ex.Message });
            }
            catch (MultiWorkshopException ex)
            {
                PluginContext.Log.Warn("Bump refused: " + ex.Message);
                return StatusCode(409, new { error = ex.Message });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error while bumping", ex);
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// The signed-in cook's credentials for this screen (null when none). False when cook mode
        /// is on and nobody is signed in.
        /// </summary>
        private bool TryGetCredentials(string screenCode, out ICredentials credentials)
        {
            // A missing cookie leaves clientSessionId null, and GetSession is still called with
            // it.
            Request.Cookies.TryGetValue(CookSessionService.ClientSessionCookieName, out var clientSessionId);
            var session = _cookSessionService.GetSession(clientSessionId, screenCode);
            credentials = session?.Credentials;
            // Trace: a session found gives true with its credentials; no session and cook mode
            // off, or settings or terminal not yet loaded, gives true with null credentials; no
            // session and CookModeEnabled true gives false.
            return session != null || _settingsService.GetCached()?.Terminal?.CookModeEnabled != true;
        }
    }
}
