/*
 * Reports link state through the mediator: whether the connection is up, and whether the product
 * is installed and activated.
 */
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.Link.Queries;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Controllers;

[ApiController]
public class LinkController(IMediator mediator, ILogger<BaseController> logger) : BaseController(mediator, logger)
{
    [Authorize]
    [HttpGet("ConnectionStatus")]
    public Task<ActionResult<bool>> GetConnectionStatus(CancellationToken cancellationToken)
    {
        // Only this action has [Authorize]; the class itself has none.
        return SendQuery(new GetConnectionStatusQuery(), cancellationToken);
    }

    [HttpGet("InstalledAndActivated")]
    public Task<ActionResult<bool>> IsInstalledAndActivated(CancellationToken cancellationToken)
    {
        // With no [Authorize] of its own, this check can be reached without the authorization that
        // GetConnectionStatus requires.
        return SendQuery(new GetIsInstalledAndActivatedQuery(), cancellationToken);
    }
}
