/*
 * Serves webmail endpoints that require an authenticated caller, building MediatR queries and
 * dispatching them through helpers inherited from the base controller. The access check attaches
 * the authenticated user to its query, while the info endpoint supplies the host that the webmail
 * info is requested for.
 */
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.Webmail.Queries;
using IxdeTec.Ship.Application.Dtos.Webmail;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.API.Controllers;

[Authorize]
public class WebmailController : BaseController
{
    #region Constructors

    public WebmailController(IMediator mediator, ILogger<BaseController> logger)
            : base(mediator, logger)
    { }

    #endregion

    #region Methods
    /// <summary>
    /// Indicates if current ship has access.
    /// </summary>
    [HttpGet("HasAccess")]
    public Task<IActionResult> GetAccess(CancellationToken cancellationToken)
    {
        return SendCommand(new GetWebmailAccessQuery { User = GetAuthenticatedUser() }, cancellationToken);
    }

    /// <summary>
    /// Gets webmail info.
    /// </summary>
    [HttpGet("Info")]
    public Task<ActionResult<WebmailInfoDto>> GetInfo(CancellationToken cancellationToken)
    {
        // While a debugger is attached, a fixed address replaces the request host. Otherwise the
        // incoming Host header is used, including its port when one was sent.
        string host = Debugger.IsAttached switch
        {
            true => "192.168.1.157",
            _ => HttpContext.Request.Host.ToString()
        };

        return SendQuery(new GetWebmailInfoQuery
        {
            Host = host
        }, cancellationToken);
    }
    #endregion
}
