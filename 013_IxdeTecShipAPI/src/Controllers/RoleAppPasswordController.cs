/*
 * Lists, creates and deletes role app passwords, using user ids taken from the "sub" and
 * "originsub" claims of the signed-in principal. If a needed claim is missing or not a valid long,
 * the endpoint returns Forbid before sending anything through the mediator.
 */
using System.Security.Claims;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.RoleAppPassword;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Dtos.RoleAppPassword;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;

namespace IxdeTec.Ship.API.Controllers;

[Authorize]
[ApiController]
public class RoleAppPasswordController(IMediator mediator, ILogger<BaseController> logger) : BaseController(mediator, logger)
{
    [HttpGet]
    [CanRead(Application.Dtos.Account.Permission.RoleAppPasswords)]
    public async Task<ActionResult<IEnumerable<RoleAppPasswordDto>>> GetAll()
    {
        // When no "sub" claim exists, ?.Value gives null, and long.TryParse on null returns false,
        // so the request is forbidden.
        var currentUserId = HttpContext.User.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

        if (!long.TryParse(currentUserId, out var userId))
        {
            return Forbid();
        }
        
        var result = await _mediator.Send(new GetRoleAppPasswords(userId));

        return Ok(result);
    }
    
    [HttpPut(":Generate")]
    [CanWrite(Application.Dtos.Account.Permission.RoleAppPasswords)]
    public async Task<ActionResult<long>> Create()
    {
        var managerUserId = HttpContext.User.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

        if (!long.TryParse(managerUserId, out var managerId))
        {
            return Forbid();
        }
        
        // Create needs both claims: "sub" gives the manager id and "originsub" gives the user id.
        var originUserId = HttpContext.User.Claims.FirstOrDefault(c => c.Type == "originsub")?.Value;

        if (!long.TryParse(originUserId, out var userId))
        {
            return Forbid();
        }
        
        var (password, error) = await _mediator.Send(new CreateRoleAppPasswordCommand(managerId, userId));

        // A non-null error from the command's result tuple is turned into a response by
        // GetErrorResult, and the password is returned only when there is no error.
        if (error != null)
        {
            return GetErrorResult(error);
        }

        return Ok(password);
    }

    [HttpDelete("{id}")]
    [CanWrite(Application.Dtos.Account.Permission.RoleAppPasswords)]
    public async Task<IActionResult> Delete(long id)
    {
        // Here the "originsub" claim is passed as the manager id, whereas Create passes it as the
        // user id.
        var originUserId = HttpContext.User.Claims.FirstOrDefault(c => c.Type == "originsub")?.Value;

        if (!long.TryParse(originUserId, out var managerId))
        {
            return Forbid();
        }

        await _mediator.Send(new DeleteRoleAppPassword(id, managerId));

        // The result of the send is not inspected, so the caller always gets 204 once the command
        // returns without throwing.
        return NoContent();
    }
}
