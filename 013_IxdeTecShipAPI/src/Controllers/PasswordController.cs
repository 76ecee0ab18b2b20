/*
 * Handles password endpoints: listing reset history and pending resets, approving or rejecting a
 * reset request, reading the approvers and the password policy, and changing or requesting a reset
 * of a password. Approve and reject send one ResetPasswordCommand, told apart by RespondAction,
 * and both record the signed-in user as the approver. Change and RequestResetPassword are open to
 * anonymous callers. Each looks up the account by email first and refuses unknown or locked
 * accounts before any command is sent.
 */
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.Account.Queries;
using IxdeTec.Ship.Application.Domain.Password.Commands;
using IxdeTec.Ship.Application.Domain.Password.ResetPassword.Commands;
using IxdeTec.Ship.Application.Domain.Password.ResetPassword.Queries;
using IxdeTec.Ship.Application.Domain.PasswordPolicy.Queries;
using IxdeTec.Ship.Application.Dtos.Password;
using IxdeTec.Ship.Application.Dtos.Password.ResetPassword;
using IxdeTec.Ship.Application.Dtos.PasswordPolicy;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Cors;

namespace IxdeTec.Ship.API.Controllers;

[Authorize]
[ApiController]
public class PasswordController : BaseController
{
    public PasswordController(IMediator mediator, ILogger<BaseController> logger) : base(mediator, logger)
    {
    }

    [HttpGet("ResetPasswordHistory")]
    [CanRead(Application.Dtos.Account.Permission.Users)]
    public Task<ActionResult<IEnumerable<ResetPasswordDto>>> ListHistoryResetPassword(CancellationToken cancellationToken)
    {
        return SendQuery(new ListHistoryResetPasswordQuery(), cancellationToken);
    }

    [HttpGet("PendingResetPassword")]
    [CanRead(Application.Dtos.Account.Permission.Users)]
    public Task<ActionResult<IEnumerable<PendingResetPasswordDto>>> ListPendingResetPassword(CancellationToken cancellationToken)
    {
        return SendQuery(new ListPendingResetPasswordQuery(), cancellationToken);
    }

    /// <summary>
    /// AllowAnonymous overrides the class-level Authorize, so this list can be read before login,
    /// for example by someone about to request a reset.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("ApproversOfRequestResetPassword")]
    public Task<ActionResult<IEnumerable<string>>> ApproversOfRequestResetPassword(CancellationToken cancellationToken)
    {
        return SendQuery(new ApproversOfRequestResetPasswordQuery(), cancellationToken);
    }


    /// <summary>
    /// The policy is also anonymous, so its rules can be shown to a user before they are signed in.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("PasswordPolicy")]
    public Task<ActionResult<PasswordPolicyDto>> PasswordPolicy(CancellationToken cancellationToken)
    {
        return SendQuery(new GetPasswordPolicyQuery(), cancellationToken);
    }

    /// <summary>
    /// ":Reject" is a literal route segment, so the action is part of the URL next to the request
    /// id.
    /// </summary>
    [HttpPut("ResetPassword/{id}/:Reject")]
    [CanWrite(Application.Dtos.Account.Permission.Users)]
    [IdExistsInTable("id", typeof(Application.Domain.Shared.ResetPasswordTable))]
    [Audit("Password reset request rejected", true)]
    public Task<IActionResult> RejectResetPassword([FromRoute] long id, CancellationToken cancellationToken)
    {
        // ApproverId comes from the signed-in user, never from the request, so the caller cannot
        // record someone else as the responder.
        return SendCommand(new ResetPasswordCommand
        {
            ResetPasswordId = id,
            ApproverId = GetAuthenticatedUser().Id,
            Action = RespondAction.Reject,
        }, cancellationToken);
    }

    [HttpPut("ResetPassword/{id}/:Approve")]
    [CanWrite(Application.Dtos.Account.Permission.Users)]
    [IdExistsInTable("id", typeof(Application.Domain.Shared.ResetPasswordTable))]
    [Audit("Password reset request approved", true)]
    public Task<IActionResult> ApproveResetPassword([FromRoute] long id, CancellationToken cancellationToken)
    {
        return SendCommand(new ResetPasswordCommand
        {
            ResetPasswordId = id,
            ApproverId = GetAuthenticatedUser().Id,
            Action = RespondAction.Approve,
        }, cancellationToken);
    }

    [AllowAnonymous]
    [HttpPost("Change")]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordDto dto, CancellationToken cancellationToken)
    {
        // The account is looked up before the command so that an unknown email gets a 400 and
        // never reaches ChangePasswordCommand.
        var account = await _mediator.Send(new GetAccountDetails(dto.Email), cancellationToken);
        if (account == null)
        {
            return BadRequest("Invalid user");
        }
        // An account flagged CannotChangePassword is turned away with a ForbidResult rather than a
        // 400, even when the old password would be correct, because the check runs before the
        // command.
        if (account.CannotChangePassword)
        {
            return Forbid();
        }
        return await SendCommand(new ChangePasswordCommand
        {
            Email = dto.Email,
            OldPassword = dto.OldPassword,
            NewPassword = dto.NewPassword
        }, cancellationToken);
    }

    [AllowAnonymous]
    [HttpPost("RequestResetPassword")]
    public async Task<IActionResult> RequestResetPassword([FromBody] RequestResetPasswordDto dto, CancellationToken cancellationToken)
    {
        // Same gate as ChangePassword: an unknown email gives a 400, and an account flagged
        // CannotChangePassword gets a ForbidResult before any reset request is created.
        var account = await _mediator.Send(new GetAccountDetails(dto.Email), cancellationToken);
        if (account == null)
        {
            return BadRequest("Invalid user");
        }
        if (account.CannotChangePassword)
        {
            return Forbid();
        }
        return await SendCommand(new RequestResetPasswordCommand
        {
            Email = dto.Email
        }, cancellationToken);
    }
}
