/*
 * Serves internal ship lookups under the "/InternalShip" route prefix taken from the controller
 * name: whether SMTP authentication is supported, the webmail configuration, and a webmail user
 * looked up by username. The SMTP check goes through the mediator, and the two webmail reads call
 * their injected services directly and shape the HTTP result in the action.
 */
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.Mail.Queries;
using IxdeTec.Ship.Application.Domain.Webmail.Queries;
using IxdeTec.Ship.Application.Dtos.Webmail;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Controllers;

[ApiController]
[Produces("application/json")]
[Route("[controller]")]
public class InternalShipController(IMediator mediator, ILogger<BaseController> logger, 
    GetWebmailConfigurationService getWebmailConfigurationService,
    GetWebmailUserService getWebmailUserService) : BaseController(mediator, logger)
{
    [HttpGet("SmtpAuthenticationSupport")]
    public Task<ActionResult<bool>> GetSmtpAuthenticationSupport(CancellationToken cancellationToken)
    {
        return SendQuery(new GetSmtpAuthenticationSupportRequest(), cancellationToken);
    }

    [HttpGet("Webmail/Configuration")]
    public async Task<ActionResult<WebmailConfigurationDto>> GetWebmailConfiguration(CancellationToken cancellationToken)
    {
        // The result is returned with Ok without a null check, unlike the user lookup below.
        var result = await getWebmailConfigurationService.Handle(new GetWebmailConfigurationQuery(), cancellationToken);
        return Ok(result);
    }
    
    [HttpGet("Webmail/User")]
    public async Task<ActionResult<WebmailUserDto>> GetWebmailUser([FromQuery] string username, CancellationToken cancellationToken)
    {
        var result = await getWebmailUserService.Handle(new GetWebmailUserQuery { Username = username }, cancellationToken);
        // A null result from the service becomes 404, so a caller can tell an unknown username
        // apart from a found user.
        return result is null ? NotFound() : Ok(result);
    }
}
