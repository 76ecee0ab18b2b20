/*
 * Exposes the HTTP endpoints for network control: turning the feature on and off, DHCP servers,
 * leases and options, firewall rules and services, gateways, internal and external routes, DNS
 * filters and setup. Nearly every action builds a MediatR query or command from route and body
 * values, passes it to the inherited SendQuery or SendCommand, and returns that result unchanged.
 * NetworkControl reads are marked CanRead and writes CanWrite, while gateway actions use the
 * GatewayManagement permission instead. GetGateways is the exception: it calls the mediator
 * itself, turns errors into status codes, and rewrites priorities before responding.
 */
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.NetworkControl.Commands;
using IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Commands;
using IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;
using IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Commands;
using IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Queries;
using IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Commands;
using IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Queries;
using IxdeTec.Ship.Application.Domain.NetworkControl.Queries;
using IxdeTec.Ship.Application.Domain.NetworkControl.Router.Commands;
using IxdeTec.Ship.Application.Domain.NetworkControl.Router.External.Commands;
using IxdeTec.Ship.Application.Domain.NetworkControl.Router.Internal.Commands;
using IxdeTec.Ship.Application.Domain.NetworkControl.Router.Queries;
using IxdeTec.Ship.Application.Domain.NetworkControl.Setup.Commands;
using IxdeTec.Ship.Application.Domain.NetworkControl.Setup.Queries;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Gateway;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Setup;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace IxdeTec.Ship.API.Controllers.NetworkControl;

/// <summary>
/// Authorize on the class applies to every action. GetIsEnabled and GetDnsFilters have no CanRead
/// attribute, so this is the only attribute here that gates them.
/// </summary>
[Authorize]
[ApiController]
public class NetworkControlController(IMediator mediator, ILogger<BaseController> logger) : BaseController(mediator, logger)
{
    [HttpGet("Enabled")]
    public Task<ActionResult<bool>> GetIsEnabled(CancellationToken cancellationToken)
    {
        return SendQuery(new GetNetworkControlIsEnabledQuery(), cancellationToken);
    }
    
    /// <summary>
    /// The Enable and Disable routes take no body and build the same
    /// EditNetworkControlIsEnabledCommand, differing only in the Enable flag, so one handler serves
    /// both.
    /// </summary>
    [HttpPut(":Enable")]
    [CanWrite(Permission.NetworkControl)]
    [Audit("Network Control enabled", isSpecificationOptional: true)]
    public Task<IActionResult> EnableNetworkControl(CancellationToken cancellationToken)
    {
        return SendCommand(new EditNetworkControlIsEnabledCommand { Enable = true }, cancellationToken);
    }
    
    [HttpPut(":Disable")]
    [CanWrite(Permission.NetworkControl)]
    [Audit("Network Control disabled", isSpecificationOptional: true)]
    public Task<IActionResult> DisableNetworkControl(CancellationToken cancellationToken)
    {
        return SendCommand(new EditNetworkControlIsEnabledCommand { Enable = false }, cancellationToken);
    }

    /// <summary>
    /// The server, lease and option lists take no input and send parameterless queries.
    /// </summary>
    [HttpGet("Dhcp/Server")]
    [CanRead(Permission.NetworkControl)]
    public Task<ActionResult<IEnumerable<DhcpServerDto>>> GetDhcpServers(CancellationToken cancellationToken)
    {
        return SendQuery(new GetDhcpServersQuery(), cancellationToken);
    }

    [HttpGet("Dhcp/Lease")]
    [CanRead(Permission.NetworkControl)]
    public Task<ActionResult<IEnumerable<DhcpLeaseDto>>> GetDhcpLeases(CancellationToken cancellationToken)
    {
        return SendQuery(new GetDhcpLeasesShipQuery(), cancellationToken);
    }
    
    [HttpGet("Dhcp/Options")]
    [CanRead(Permission.NetworkControl)]
    public Task<ActionResult<IEnumerable<DhcpOptionTypeDto>>> GetDhcpOptions(CancellationToken cancellationToken)
    {
        return SendQuery(new GetOptionTypesQuery(), cancellationToken);
    }

    [HttpGet("Dhcp/Server/{id}/Setting")]
    [CanRead(Permission.NetworkControl)]
    public Task<ActionResult<DhcpServerSettingDto>> GetDhcpServerInfo(long id, CancellationToken cancellationToken)
    {
        // The route id is copied onto the query object, which goes through SendCommand. This read
        // has no IdExistsInTable attribute, so an unknown id is passed on as is.
        return SendCommand(new GetDhcpServerSettingQuery { Id = id }, cancellationToken);
    }

    /// <summary>
    /// A new server setting arrives whole in the body with no id in the route, and no
    /// IdExistsInTable check applies.
    /// </summary>
    [HttpPost("Dhcp/Server/Setting")]
    [CanWrite(Permission.NetworkControl)]
    [Audit("DHCP server settings created", isSpecificationOptional: true)]
    public Task<IActionResult> AddDhcpServer([FromBody] DhcpServerSettingDto newServer, CancellationToken cancellationToken)
    {
        return SendCommand(new CreateDhcpServerSettingCommand { Setting = newServer }, cancellationToken);
    }

    /// <summary>
    /// The route value is bound under the name "id", matching the parameter that IdExistsInTable
    /// checks against DhcpServerSettingTable. The command receives that route id separately from
    /// the body DTO.
    /// </summary>
    [HttpPut("Dhcp/Server/{id}/Setting")]
    [CanWrite(Permission.NetworkControl)]
    [IdExistsInTable("id", typeof(DhcpServerSettingTable))]
    [Audit("DHCP server settings modified", isSpecificationOptional: true)]
    public Task<IActionResult> UpdateDhcpServerInfo([FromRoute(Name = "id")] long id, [FromBody] DhcpServerSettingDto update, CancellationToken cancellationToken)
    {
        return SendCommand(new UpdateDhcpSettingsCommand { Setting = update, Id = id }, cancellationToken);
    }

    /// <summary>
    /// Sends DeleteDhcpServerSettingCommand, so this removes a whole DHCP server setting by its id,
    /// checked against DhcpServerSettingTable.
    /// </summary>
    [HttpDelete("Dhcp/Server/{id}/Setting/")]
    [CanWrite(Permission.NetworkControl)]
    [IdExistsInTable("id", typeof(DhcpServerSettingTable))]
    [Audit("DHCP server settings removed", isSpecificationOptional: true)]
    public Task<IActionResult> DeleteDhcpOption([FromRoute] long id, CancellationToken cancellationToken)
    {
        return SendCommand(new DeleteDhcpServerSettingCommand { Id = id }, cancellationToken);
    }

    [HttpGet("Firewall")]
    [CanRead(Permission.NetworkControl)]
    public Task<ActionResult<IEnumerable<FirewallDto>>> GetFirewalls(CancellationToken cancellationToken)
    {
        return SendQuery(new GetFirewallsQuery(), cancellationToken);
    }

    /// <summary>
    /// Firewall creation returns whatever nullable long the command yields, rather than the plain
    /// IActionResult that the update and delete endpoints return.
    /// </summary>
    [HttpPost("Firewall")]
    [CanWrite(Permission.NetworkControl)]
    [Audit("Network Control firewall rule created", isSpecificationOptional: true)]
    public Task<ActionResult<long?>> CreateFirewall([FromBody] CreateFirewallDto firewall, CancellationToken cancellationToken)
    {
        return SendCommand(new CreateFirewallCommand { Firewall = firewall }, cancellationToken);
    }

    /// <summary>
    /// Updating reuses CreateFirewallDto as the body, and the route id on EditFirewallCommand
    /// selects the rule, which IdExistsInTable checks against FireWallTable.
    /// </summary>
    [HttpPut("Firewall/{id}")]
    [CanWrite(Permission.NetworkControl)]
    [IdExistsInTable("id", typeof(FireWallTable))]
    [Audit("Network Control firewall rule modified", isSpecificationOptional: true)]
    public Task<IActionResult> UpdateFirewall([FromRoute] long id, [FromBody] CreateFirewallDto firewall, CancellationToken cancellationToken)
    {
        return SendCommand(new EditFirewallCommand { Id = id, Firewall = firewall }, cancellationToken);
    }
    
    [HttpDelete("Firewall/{id}")]
    [CanWrite(Permission.NetworkControl)]
    [IdExistsInTable("id", typeof(FireWallTable))]
    [Audit("Network Control firewall rule removed", isSpecificationOptional: true)]
    public Task<IActionResult> DeleteFirewall([FromRoute] long id, CancellationToken cancellationToken)
    {
        return SendCommand(new DeleteFirewallCommand { Id = id }, cancellationToken);
    }

    [HttpGet("Firewall/Service")]
    [CanRead(Permission.NetworkControl)]
    public Task<ActionResult<IEnumerable<FirewallServiceDto>>> GetFirewallServices(CancellationToken cancellationToken)
    {
        return SendQuery(new GetFirewallServicesQuery(), cancellationToken);
    }
    
    /// <summary>
    /// Gateway reads require GatewayManagement rather than NetworkControl, and the route below has
    /// no Audit attribute.
    /// </summary>
    [Authorize]
    [HttpGet("Gateway")]
    [CanRead(Permission.GatewayManagement)]
    public async Task<ActionResult<IEnumerable<NCGatewayDto>>> GetGateways(CancellationToken ct)
    {
        // The mediator result is deconstructed into the gateway list and an error object, so
        // either part can be inspected before building the response.
        var (setting, error) = await _mediator.Send(new GetNetworkControlGateways(), ct);

        // Error mapping keeps only one status code. A 503 is passed through with its code and
        // message, and every other error becomes a 404 with the message; for example, a handler
        // error carrying 500 is returned as 404.
        if (error != null)
        {
            if (error.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
            {
                return StatusCode((int)error.StatusCode, error.Message);
            }

            return NotFound(error.Message);
        }

        // The DTOs are changed in place before serialization, so the response carries adjusted
        // values rather than the ones the query returned. For example, an unapproved gateway with
        // priority 3 is sent as 1000003 and sorts after an approved gateway with priority 5. This
        // holds only while approved priorities stay below 1000000.
        foreach (var gateway in setting)
        {
            if (gateway.Approved == false)
            {
                // provides ordering of unused gateways at bottom of gateway list
                gateway.Priority = 1000000 + gateway.Priority;
            }
        }

        return Ok(setting);
    }

    /// <summary>
    /// The gateway is identified by MAC and IP from the route, and every other setting comes from
    /// the body.
    /// </summary>
    [Authorize]
    [HttpPut("Gateway/{gatewayMac}/Ip/{gatewayIp}")]
    [CanWrite(Permission.GatewayManagement)]
    public Task<IActionResult> UpdateGatewayByIp(
        string gatewayMac,
        string gatewayIp,
        [FromBody] EditNCGatewayDto dto,
        CancellationToken ct)
    {
        // Approved is mapped to Enable and Overridden to Override. OverrideDuration, in minutes,
        // becomes an absolute UTC time fixed at request time: 30 sent at 12:00 UTC gives 12:30
        // UTC. A null duration leaves OverrideExpiration null.
        var command = new SetNetworkControlGatewayCommand
        {
            CarrierVesselId = dto.CarrierVesselId,
            Enable = dto.Approved,
            GatewayMac = gatewayMac,
            GatewayIp = gatewayIp,
            Override = dto.Overridden,
            OverrideExpiration = dto.OverrideDuration != null
                ? DateTime.UtcNow.AddMinutes((int)dto.OverrideDuration)
                : null
        };

        return SendCommand(command, ct);
    }

    /// <summary>
    /// Clearing an override is keyed by IP alone, whereas the update route needs both MAC and IP.
    /// </summary>
    [Authorize]
    [HttpDelete("Gateway/Ip/{gatewayIp}/Override")]
    [CanWrite(Permission.GatewayManagement)]
    public async Task<IActionResult> ClearGatewayOverride(string gatewayIp, CancellationToken ct)
    {
        return await SendCommand(new ClearNetworkControlGatewayOverride { GatewayIp = gatewayIp }, ct);
    }

    /// <summary>
    /// Returns a single RouterDto rather than a list, built from a parameterless query.
    /// </summary>
    [HttpGet("Router")]
    [CanRead(Permission.NetworkControl)]
    public Task<ActionResult<RouterDto>> GetRouter(CancellationToken cancellationToken)
    {
        return SendQuery(new GetRouterQuery(), cancellationToken);
    }

    /// <summary>
    /// Creating an internal route returns the non-nullable long produced by
    /// CreateInternalRouteCommand.
    /// </summary>
    [HttpPost("Router/Internal")]
    [CanWrite(Permission.NetworkControl)]
    [Audit("Internal Network Control route configuration created", isSpecificationOptional: true)]
    public Task<ActionResult<long>> CreateInternalRoute([FromBody] CreateInternalRouteDto internalRouteDto, CancellationToken cancellationToken)
    {
        return SendCommand(new CreateInternalRouteCommand { InternalRoute = internalRouteDto }, cancellationToken);
    }

    /// <summary>
    /// Internal and external route edits both check their ids against RouteTable, so both kinds of
    /// route share one id space.
    /// </summary>
    [HttpPut("Router/Internal/{id}")]
    [CanWrite(Permission.NetworkControl)]
    [IdExistsInTable("id", typeof(RouteTable))]
    [Audit("Internal Network Control route configuration modified", isSpecificationOptional: true)]
    public Task<IActionResult> EditInternalRoute([FromRoute] long id, [FromBody] CreateInternalRouteDto internalRouteDto, CancellationToken cancellationToken)
    {
        return SendCommand(new EditInternalRouteCommand { Id = id, InternalRoute = internalRouteDto }, cancellationToken);
    }
    
    [HttpPost("Router/External")]
    [CanWrite(Permission.NetworkControl)]
    [Audit("External Network Control route configuration created", isSpecificationOptional: true)]
    public Task<ActionResult<long>> CreateExternalRoute([FromBody] CreateExternalRouteDto externalRouteDto, CancellationToken cancellationToken)
    {
        return SendCommand(new CreateExternalRouteCommand { ExternalRoute = externalRouteDto }, cancellationToken);
    }

    [HttpPut("Router/External/{id}")]
    [CanWrite(Permission.NetworkControl)]
    [IdExistsInTable("id", typeof(RouteTable))]
    [Audit("External Network Control route configuration modified", isSpecificationOptional: true)]
    public Task<IActionResult> EditExternalRoute([FromRoute] long id, [FromBody] CreateExternalRouteDto externalRouteDto, CancellationToken cancellationToken)
    {
        return SendCommand(new EditExternalRouteCommand { Id = id, ExternalRoute = externalRouteDto }, cancellationToken);
    }
    
    /// <summary>
    /// Deletion carries only the id and does not say whether the route is internal or external, so
    /// any RouteTable id that passes the check reaches DeleteRouteCommand.
    /// </summary>
    [HttpDelete("Router/Route/{id}")]
    [CanWrite(Permission.NetworkControl)]
    [IdExistsInTable("id", typeof(RouteTable))]
    [Audit("External Network Control route configuration removed", isSpecificationOptional: true)]
    public Task<IActionResult> DeleteExternalRoute([FromRoute] long id, CancellationToken cancellationToken)
    {
        return SendCommand(new DeleteRouteCommand { Id = id }, cancellationToken);
    }

    /// <summary>
    /// Increase and Decrease send the same ChangeRoutePriorityCommand; only its Action value,
    /// chosen by the route, differs.
    /// </summary>
    [HttpPut("Router/Route/{id}/Priority/:Increase")]
    [CanWrite(Permission.NetworkControl)]
    [IdExistsInTable("id", typeof(RouteTable))]
    [Audit("Network Control route priority increased", isSpecificationOptional: true)]
    public Task<IActionResult> IncreaseRoutePriority([FromRoute] long id, CancellationToken cancellationToken)
    {
        return SendCommand(new ChangeRoutePriorityCommand { Id = id, Action = ChangePriorityAction.Increase }, cancellationToken);
    }

    [HttpPut("Router/Route/{id}/Priority/:Decrease")]
    [CanWrite(Permission.NetworkControl)]
    [IdExistsInTable("id", typeof(RouteTable))]
    [Audit("Network Control route priority decreased", isSpecificationOptional: true)]
    public Task<IActionResult> DecreaseRoutePriority([FromRoute] long id, CancellationToken cancellationToken)
    {
        return SendCommand(new ChangeRoutePriorityCommand { Id = id, Action = ChangePriorityAction.Decrease }, cancellationToken);
    }

    /// <summary>
    /// Listing DNS filters has no CanRead attribute, so any caller who passes the class-level
    /// Authorize can read them.
    /// </summary>
    [HttpGet("Router/DnsFilter")]
    public Task<ActionResult<IEnumerable<DnsFilterDto>>> GetDnsFilters(CancellationToken cancellationToken)
    {
        return SendQuery(new GetDnsFiltersQuery(), cancellationToken);
    }

    /// <summary>
    /// The setup has no id. GetSetup and UpdateSetup exchange the same SetupDto, so a client can
    /// read it, change fields and send it back whole.
    /// </summary>
    [HttpGet("Setup")]
    [CanRead(Permission.NetworkControl)]
    public Task<ActionResult<SetupDto>> GetSetup(CancellationToken cancellationToken)
    {
        return SendQuery(new GetSetupQuery(), cancellationToken);
    }

    [HttpPut("Setup")]
    [CanWrite(Permission.NetworkControl)]
    [Audit("Network Control settings modified", isSpecificationOptional: true)]
    public Task<IActionResult> UpdateSetup([FromBody] SetupDto setup, CancellationToken cancellationToken)
    {
        return SendCommand(new UpdateSetupCommand { Setup = setup }, cancellationToken);
    }
}
