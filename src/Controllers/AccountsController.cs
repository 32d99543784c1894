/*
 * Exposes the account HTTP API under api/accounts. Every action hands its input straight to
 * IAccountService and turns the IResult it gets back into a response through answer. Anonymous
 * actions cover registration, login, token refresh and password reset. The me routes act on the
 * caller named by the guid claim of the JWT, and the remaining routes need a role claim of Admin.
 * The caller's IP address goes along with login, refresh and revoke.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApi.Models;
using WebApi.Services;

namespace WebApi.Controllers
{
    [ApiController]
    [Route("api/accounts")]
    public class AccountsController : ControllerBase
    {
        private readonly IAccountService _accountService;

        public AccountsController(IAccountService accountService)
        {
            _accountService = accountService;
        }

        /// <summary>
        /// Reads the caller's guid claim, which keeps that name because Program turns off inbound
        /// claim mapping; it is used only behind [Authorize], since without the claim FindFirst
        /// returns null and .Value throws.
        /// </summary>
        private Guid userGuid => Guid.Parse(User.FindFirst("guid").Value);

        /// <summary>
        /// Null when the connection has no remote address; the null is passed on unchanged.
        /// </summary>
        private string ipAddress => HttpContext.Connection.RemoteIpAddress?.ToString();

        /// <summary>
        /// Success gives 200 and failure gives 400, and both carry the whole result, so the client
        /// can read its message and, for data results, its data.
        /// </summary>
        private IActionResult answer(IResult result)
        {
            return result.Success ? Ok(result) : BadRequest(result);
        }

        [HttpPost("register")]
        public IActionResult Register(RegisterRequest model) => answer(_accountService.Register(model));

        [HttpPost("register-sms")]
        public IActionResult RegisterWithSMS(RegisterRequest model) => answer(_accountService.RegisterWithSMS(model));

        [HttpPost("authenticate")]
        public IActionResult Authenticate(AuthenticateRequest model) => answer(_accountService.Authenticate(model, ipAddress));

        /// <summary>
        /// A plain string parameter binds from the query string, so the token is sent as
        /// refresh-token?token=....
        /// </summary>
        [HttpPost("refresh-token")]
        public IActionResult RefreshToken(string token) => answer(_accountService.RefreshToken(token, ipAddress));

        [HttpPost("forgot-password")]
        public IActionResult ForgotPassword(ForgotPasswordRequest model) => answer(_accountService.ForgotPassword(model, Request.Headers["origin"]));

        [HttpPost("validate-reset-token")]
        public IActionResult ValidateResetToken(string username, string token) => answer(_accountService.ValidateResetToken(username, token));

        [Authorize]
        [HttpPost("revoke-token")]
        public IActionResult RevokeToken(string token)
        {
            // Answers 401 before anything is revoked when OwnsToken says no, which is what a
            // caller gets for an unknown token.
            if (!_accountService.OwnsToken(token))
            {
                return Unauthorized();
            }
            return answer(_accountService.RevokeToken(token, ipAddress));
        }

        [Authorize]
        [HttpGet("me")]
        public IActionResult GetMe() => answer(_accountService.GetByGuid(userGuid));

        [Authorize]
        [HttpPut("me")]
        public IActionResult Update(UpdateRequest model) => answer(_accountService.Update(userGuid, model));

        [Authorize]
        [HttpPut("me/firebase")]
        public IActionResult UpdateFirebaseUUID(string firebaseUUID) => answer(_accountService.UpdateFirebaseUUID(userGuid, firebaseUUID));

        [Authorize]
        [HttpPut("me/notifications")]
        public IActionResult UpdateNotificationSettings(NotificationModel model) => answer(_accountService.UpdateNotificationSettings(userGuid, model));

        [Authorize]
        [HttpPost("me/delete-code")]
        public IActionResult SendDeleteSms() => answer(_accountService.SendDeleteSms(userGuid));

        [Authorize]
        [HttpDelete("me")]
        public IActionResult Delete(string code) => answer(_accountService.Delete(userGuid, code));

        [Authorize(Roles = "Admin")]
        [HttpPost]
        public IActionResult Create(CreateRequest model) => answer(_accountService.Create(model));

        [Authorize(Roles = "Admin")]
        [HttpGet("{id:int}")]
        public IActionResult GetById(int id) => answer(_accountService.GetById(id));

        [Authorize(Roles = "Admin")]
        [HttpGet("guid")]
        public IActionResult GetAccountGuidByUsername(string username) => answer(_accountService.GetAccountGuidByUsername(username));

        [Authorize(Roles = "Admin")]
        [HttpGet("by-username")]
        public IActionResult GetAccountModelByUsername(string username) => answer(_accountService.GetAccountModelByUsername(username));
    }
}
