/*
 * Exposes HTTP endpoints for reading and changing the cloud and connection settings, and for
 * reading connection state, history and the mail of each connection. Each action builds a request
 * object from its route, query or body values and passes it to the mediator through
 * BaseController's SendQuery, SendQueryCheckNull or SendCommand helpers. It returns that task
 * directly instead of awaiting it. Access is gated by the class-level [Authorize] and by CanRead
 * or CanWrite permission attributes on the actions, and both write actions also carry a mandatory
 * Audit attribute. The controller holds no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.Connection.Commands;
using IxdeTec.Ship.Application.Domain.Connection.Queries;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Dtos.Mail;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Controllers;

[Authorize]
public class ConnectionController(IMediator mediator, ILogger<BaseController> logger) : BaseController(mediator, logger)
{
    [HttpGet("Cloud/Settings")]
    [CanRead(Permission.ManageShipApi)]
    public Task<ActionResult<GetCloudSettingsDto>> GetCloudSettings(CancellationToken cancellationToken)
    {
        // The query takes no parameters, so this action only forwards the request and adds no data
        // of its own.
        return SendQueryCheckNull(new GetCloudSettingsQuery(), cancellationToken);
    }

    [HttpPut("Cloud/Settings")]
    [Audit("Cloud connection settings modified", isMandatory: true)]
    [CanWrite(Permission.ManageShipApi)]
    public Task<IActionResult> UpdateCloudSettings([FromBody] UpdateCloudSettingsDto updateCloudSettings,
        CancellationToken cancellationToken)
    {
        // The body DTO is wrapped whole in the command and not unpacked here, so any field added
        // to UpdateCloudSettingsDto reaches the handler without touching this action.
        return SendCommand(new UpdateCloudSettingsCommand { UpdateCloudSettings = updateCloudSettings }, cancellationToken);
    }

    [HttpGet("GatewayInfo")]
    [CanRead(Permission.ManageShipApi)]
    public Task<ActionResult<IEnumerable<GatewayInfoDto>>> GetGatewayInfo(CancellationToken cancellationToken)
    {
        return SendQuery(new GetGatewayInfoQuery(), cancellationToken);
    }

    [HttpGet("LcrEnabled")]
    [CanRead(Permission.ProbeTransportationData)]
    public Task<ActionResult<bool>> HasLcr(CancellationToken cancellationToken)
    {
        // Unlike the settings endpoints, this action and the connection-data reads below are gated
        // by ProbeTransportationData rather than ManageShipApi.
        return SendQuery(new HasLcrQuery(), cancellationToken);
    }

    [HttpGet("LastConnect")]
    [CanRead(Permission.ProbeTransportationData)]
    public Task<ActionResult<ConnectionDto>> GetLastConnect(CancellationToken cancellationToken)
    {
        return SendQuery(new GetLastConnectQuery(), cancellationToken);
    }

    [HttpGet("LastConnectDetail")]
    [CanRead(Permission.ProbeTransportationData)]
    public Task<ActionResult<CompleteConnectionDto>> GetLastConnectDetail(CancellationToken cancellationToken)
    {
        return SendQuery(new GetLastConnectDetailQuery(), cancellationToken);
    }

    [HttpGet("NextConnect")]
    public Task<ActionResult<NextConnectionDto>> GetNextConnect(CancellationToken cancellationToken)
    {
        // This action carries no CanRead attribute, so only the class-level [Authorize] applies to
        // it.
        return SendQuery(new GetNextConnectQuery(), cancellationToken);
    }

    [HttpGet("History")]
    [CanRead(Permission.ProbeTransportationData)]
    public Task<ActionResult<IEnumerable<ConnectionHistoryDto>>> GetConnectionHistory(
        [FromQuery] DateTime fromDate,
        [FromQuery] DateTime toDate,
        [FromQuery] int offset,
        [FromQuery] int maxSize,
        CancellationToken cancellationToken)
    {
        // All four values come from the query string and are forwarded without any checks; one
        // that is left out binds to its type's default, so for example a missing maxSize arrives
        // as 0.
        return SendQuery(new GetConnectionHistoryQuery
        {
            FromDate = fromDate,
            ToDate = toDate,
            Offset = offset,
            MaxSize = maxSize
        }, cancellationToken);
    }

    [HttpPut("{id}")]
    [CanWrite(Permission.ManageShipApi)]
    [IdExistsInTable(nameof(id), typeof(CarrierVesselConfigTable))]
    [Audit("Connection settings modified", isMandatory: true)]
    public Task<IActionResult> EditConnection(long id, [FromBody] EditConnectionDto update,
        CancellationToken cancellationToken)
    {
        // Only TlsEnabled, Hostname and Port are copied from the body, and the route id becomes
        // MethodId, so a new field on EditConnectionDto has no effect until it is mapped here.
        return SendCommand(new EditConfigQuery
        {
            MethodId = id,
            TlsEnabled = update.TlsEnabled,
            Hostname = update.Hostname,
            Port = update.Port
        }, cancellationToken);
    }

    [HttpGet("{id}/InboundMails")]
    [CanRead(Permission.ProbeTransportationData)]
    public Task<ActionResult<IEnumerable<MailDto>>> GetConnectionInboundMails(long id,
        CancellationToken cancellationToken)
    {
        // The inbound and outbound actions send the same query type for the same id and differ
        // only in Direction.
        return SendQuery(new GetConnectionMailsQuery
        {
            Id = id,
            Direction = MailDirection.Inbound
        }, cancellationToken);
    }

    [HttpGet("{id}/OutboundMails")]
    [CanRead(Permission.ProbeTransportationData)]
    public Task<ActionResult<IEnumerable<MailDto>>> GetConnectionOutboundMails(long id,
        CancellationToken cancellationToken)
    {
        // Outbound counterpart of the action above, with the same permission and route shape.
        return SendQuery(new GetConnectionMailsQuery
        {
            Id = id,
            Direction = MailDirection.Outbound
        }, cancellationToken);
    }
}
