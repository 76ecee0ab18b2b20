/*
 * Answers feature-flag checks. A flag is looked up by the name given in the query string and sent
 * through the mediator, while the IMAP Outlook mode is read by calling an injected service
 * directly instead of going through the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.FeatureFlag;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Controllers;

[ApiController]
public class FeatureFlagController(IMediator mediator, ILogger<BaseController> logger,
    GetImapOutlookModeService getImapOutlookModeService) : BaseController(mediator, logger)
{
    [HttpGet]
    public Task<ActionResult<bool>> IsFeatureFlagEnabled([FromQuery] string featureFlagName, CancellationToken cancellationToken)
    {
        return SendQuery(new IsFeatureFlagEnabledQuery
        {
            FeatureFlagName = featureFlagName
        }, cancellationToken);
    }
    
    [HttpGet("ImapOutlookMode")]
    public async Task<ActionResult<bool>> GetImapOutlookMode(CancellationToken cancellationToken)
    {
        // The service's Handle is awaited here instead of going through SendQuery, so any handling
        // that BaseController's helpers add does not apply.
        var status = await getImapOutlookModeService.Handle(new GetImapOutlookModeQuery(), cancellationToken);
        // The boolean is wrapped in Ok whatever its value, so false is still a 200 response.
        return Ok(status);
    }
}
