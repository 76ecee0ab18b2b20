/*
 * Handles sign-in and sign-out and reports whether the caller is authenticated. Login forwards the
 * credentials plus the current HttpContext in a LoginQuery and translates the resulting
 * LoginResult into an HTTP response. Logout sends a LogoutCommand with the HttpContext through
 * SendCommand. Only Logout carries an Authorize attribute, so the other two actions have no
 * authorization requirement declared here.
 */
using IxdeTec.Ship.API.Controllers.Base;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using IxdeTec.Ship.Application.Domain.Login.Queries;
using IxdeTec.Ship.Application.Dtos.Authorization;
using IxdeTec.Ship.Application.Dtos.Login;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.API.Controllers
{
	public class AuthenticationController : BaseController
	{
		private readonly IConfiguration _configuration;

		public AuthenticationController(IMediator mediator,
			ILogger<BaseController> logger,
			IConfiguration configuration) : base(mediator, logger)
		{
			_configuration = configuration;
		}

		[HttpPost("Login")]
		public async Task<ActionResult> Login([FromBody] LoginDto login, CancellationToken cancellationToken)
		{

			// A body that fails to bind leaves login null, and rejecting it here keeps the
			// login.Username reads below from running on null.
			if (login == null)
			{
				return BadRequest("Invalid login request");
			}

			LoginResponse loginResponse = await _mediator.Send(
				new LoginQuery()
				{
					Username = login.Username,
					Password = login.Password,
					RememberMe = login.RememberMe,
					CheckChangePassword = login.CheckChangePassword,
					HttpContext = HttpContext
				}, cancellationToken);

			// Success returns 200 with the app-password creator's email and id, and a locked-out
			// account gets 404. ResetPassword gives 401 with the text "ResetPassword", and any
			// result not listed falls through to 404.
			return loginResponse.LoginResult switch
			{
				LoginResult.Success => Ok(new AuthenticationDto
				{
					AppPasswordCreatorAccountEmail = loginResponse.AppPasswordCreatorAccountEmail,
					AppPasswordCreatorAccountId = loginResponse.AppPasswordCreatorAccountId
				}),
				LoginResult.InvalidEmailOrPassword => BadRequest("Incorrect email or password"),
				LoginResult.AccountLockedOut => NotFound(),
				LoginResult.ResetPassword => Unauthorized(nameof(LoginResult.ResetPassword)),
				LoginResult.UserNotExistsInCurrentShip => BadRequest("Stationary user does not belong to the current ship."),
				LoginResult.DirectLoginQueryDisabledForThisShip => BadRequest("Direct login is disabled for this ship account"),
				_ => NotFound()
			};
		}

		[HttpPost("Logout")]
		[Authorize]
		public Task<IActionResult> Logout(CancellationToken cancellationToken)
		{
			return SendCommand(new LogoutCommand()
				{ HttpContext = HttpContext }, cancellationToken);
		}

		[HttpGet("IsLoggedIn")]
		public ActionResult<bool> IsLoggedIn(CancellationToken c)
		{
			return Ok(GetAuthenticatedUser() is not null);
		}
	}
}
