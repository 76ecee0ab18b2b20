using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.HttpProxy.Commands;
using IxdeTec.Ship.Application.Domain.HttpProxy.Queries;
using IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands;
using IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Queries;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.HttpProxy;
using IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Controllers.HttpProxy;

/// <summary>
/// Controller for HTTP proxy management
/// Handles HTTP proxy configuration and content filtering
/// </summary>
[Authorize]
[ApiController]
public class HttpProxyController : BaseController
{
    /// <summary>
    /// Initializes HTTP proxy controller with MediatR
    /// </summary>
    /// <param name="mediator">MediatR instance for CQRS operations</param>
    /// <param name="logger">Logger instance for diagnostic logging</param>
    public HttpProxyController(IMediator mediator, ILogger<BaseController> logger) : base(mediator, logger)
    { }

    /// <summary>
    /// Gets the current HTTP proxy configuration
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Current HTTP proxy configuration settings</returns>
    [HttpGet("")]

    [CanRead(Permission.HttpProxy)]
    public Task<ActionResult<HttpProxyDto>> GetHttpProxy(CancellationToken cancellationToken)
        => SendQuery(new GetHttpProxyQuery(), cancellationToken);

    /// <summary>
    /// Updates the HTTP proxy configuration settings
    /// </summary>
    /// <param name="dto">Updated HTTP proxy configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure of the update operation</returns>
    [HttpPut("")]

    [CanWrite(Permission.HttpProxy)]
    [Audit("HTTP proxy settings modified", true)]
    public Task<IActionResult> EditHttpProxy([FromBody] HttpProxyDto dto, CancellationToken cancellationToken)
        => SendCommand(new EditHttpProxyCommand
        {
            HttpProxy = dto
        }, cancellationToken);

    /// <summary>
    /// Retrieves all configured cloud proxy servers
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of cloud proxy server configurations</returns>
    [HttpGet("CloudProxyServer")]

    [CanRead(Permission.HttpProxy)]
    public Task<ActionResult<IEnumerable<CloudProxyServerDto>>> GetCloudProxyServers(CancellationToken cancellationToken)
        => SendQuery(new GetCloudProxyServersQuery(), cancellationToken);

    /// <summary>
    /// Retrieves all available content filter categories
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of available content filter categories for site blocking</returns>
    [HttpGet("ContentFilter")]

    [CanRead(Permission.HttpProxy)]
    public Task<ActionResult<IEnumerable<ContentFilterDto>>> GetContentFilters(CancellationToken cancellationToken)
        => SendQuery(new GetContentFiltersQuery(), cancellationToken);

    /// <summary>
    /// Retrieves all configured HTTP proxy filtering rules
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of HTTP proxy filtering rules</returns>
    [HttpGet("Rule")]

    [CanRead(Permission.HttpProxy)]
    public Task<ActionResult<IEnumerable<HttpProxyRuleDto>>> GetHttpProxyRule(CancellationToken cancellationToken)
        => SendQuery(new GetHttpProxyRulesQuery(), cancellationToken);

    /// <summary>
    /// Creates a new HTTP proxy filtering rule
    /// </summary>
    /// <param name="dto">HTTP proxy rule configuration details</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure of the rule creation</returns>
    [HttpPost("Rule")]

    [CanWrite(Permission.HttpProxy)]
    [Audit("HTTP proxy rule created", true)]
    public Task<IActionResult> CreateHttpProxyRule([FromBody] CreateHttpProxyRuleDto dto, CancellationToken cancellationToken)
        => SendCommand(new CreateHttpProxyRuleCommand
        {
            HttpProxyRule = dto
        }, cancellationToken);

    /// <summary>
    /// Updates an existing HTTP proxy filtering rule
    /// </summary>
    /// <param name="id">Unique identifier of the rule to update</param>
    /// <param name="dto">Updated HTTP proxy rule configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure of the rule update</returns>
    [HttpPut("Rule/{id}")]

    [CanWrite(Permission.HttpProxy)]
    [IdExistsInTable("id", typeof(Application.Domain.Shared.Web4SeaRuleTable))]
    [Audit("HTTP proxy rule modified", true)]
    public Task<IActionResult> EditHttpProxyRule([FromRoute] long id, [FromBody] CreateHttpProxyRuleDto dto, CancellationToken cancellationToken)
        => SendCommand(new EditHttpProxyRuleCommand
        {
            Id = id,
            HttpProxyRule = dto
        }, cancellationToken);

    /// <summary>
    /// Deletes an HTTP proxy filtering rule
    /// </summary>
    /// <param name="id">Unique identifier of the rule to delete</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure of the rule deletion</returns>
    [HttpDelete("Rule/{id}")]

    [CanWrite(Permission.HttpProxy)]
    [IdExistsInTable("id", typeof(Application.Domain.Shared.Web4SeaRuleTable))]
    [Audit("HTTP proxy rule removed", true)]
    public Task<IActionResult> DeleteHttpProxyRule([FromRoute] long id, CancellationToken cancellationToken)
        => SendCommand(new DeleteHttpProxyRuleCommand
        {
            Id = id
        }, cancellationToken);

    /// <summary>
    /// Increases the execution rank of an HTTP proxy filtering rule
    /// </summary>
    /// <param name="id">Unique identifier of the rule to modify</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure of the rank change</returns>
    [HttpPut("Rule/{id}/Rank/:Increase")]

    [CanWrite(Permission.HttpProxy)]
    [IdExistsInTable("id", typeof(Application.Domain.Shared.Web4SeaRuleTable))]
    [Audit("HTTP proxy rule rank increased", true)]
    public Task<IActionResult> IncreaseHttpProxyRuleRank([FromRoute] long id, CancellationToken cancellationToken)
        => SendCommand(new ChangeHttpProxyRuleRankCommand
        {
            Id = id,
            Action = Application.Domain.HttpProxy.Rule.Commands.ChangeRankAction.Increase
        }, cancellationToken);

    /// <summary>
    /// Decreases the execution rank of an HTTP proxy filtering rule
    /// </summary>
    /// <param name="id">Unique identifier of the rule to modify</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure of the rank change</returns>
    [HttpPut("Rule/{id}/Rank/:Decrease")]

    [CanWrite(Permission.HttpProxy)]
    [IdExistsInTable("id", typeof(Application.Domain.Shared.Web4SeaRuleTable))]
    [Audit("HTTP proxy rule rank decreased", true)]
    public Task<IActionResult> DecreaseHttpProxyRuleRank([FromRoute] long id, CancellationToken cancellationToken)
        => SendCommand(new ChangeHttpProxyRuleRankCommand
        {
            Id = id,
            Action = Application.Domain.HttpProxy.Rule.Commands.ChangeRankAction.Decrease
        }, cancellationToken);
}
