/*
 * Serves the manual-connect and instant-mode endpoints. Connect, ConnectLcr and Export all send
 * the same ManualConnect command, and the Method value decides which operation it is. Connect
 * first looks up the carrier so that it can add the carrier name to that command. The instant-mode
 * endpoints skip the mediator and call the three injected services directly. The only state the
 * controller holds is those services, kept in readonly fields.
 */
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.API.Services.Icm;
using IxdeTec.Ship.Application.Domain.Carrier.Queries;
using IxdeTec.Ship.Application.Domain.ManualConnect.Command;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using IxdeTec.Ship.Application.Dtos.ManualConnect;
using IxdeTec.Ship.Application.Domain.ManualConnect.Queries;
using IxdeTec.Ship.Application.Dtos.Carrier;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Cors;

namespace IxdeTec.Ship.API.Controllers;

[Authorize]
public class ManualConnectController : BaseController
{
    private readonly IcmSyncService icmSyncService;
    private readonly IcmClient icmClient;
    private readonly IcmConnectionTestService icmConnectionTestService;

    public ManualConnectController(
        IMediator mediator,
        IcmSyncService icmSyncService,
        IcmClient icmClient,
        IcmConnectionTestService icmConnectionTestService,
        ILogger<BaseController> logger) : base(mediator, logger)
    {
        this.icmSyncService = icmSyncService;
        this.icmClient = icmClient;
        this.icmConnectionTestService = icmConnectionTestService;
    }

    [HttpPut("Connect")]
    [CanWrite(Application.Dtos.Account.Permission.ManualConnect)]
    [IdExistsInTable("carrierVesselId", typeof(Application.Domain.Shared.CarrierVesselConfigTable))]
    public async Task<ActionResult<bool>> Connect([FromQuery] long carrierVesselId, CancellationToken cancellationToken)
    {
        // The carrier is read before the command is built because its Carrier value becomes
        // CarrierName in that command.
        var carrier = await _mediator.Send(new GetCarrierQuery { Id = carrierVesselId }, cancellationToken);

        return await SendCommand(new ManualConnect
        {
            Method = Method.Connect,
            UserId = GetAuthenticatedUser().Id,
            CarrierVesselId = carrierVesselId,
            CarrierName = carrier.Carrier,
        }, cancellationToken);
    }

    [HttpPut("ConnectLcr")]
    [CanWrite(Application.Dtos.Account.Permission.ManualConnect)]
    public Task<ActionResult<bool>> ConnectLcr(CancellationToken cancellationToken)
    {
        // Only the method and the user are sent, with no carrier vessel, so this operation is not
        // tied to one vessel.
        return SendCommand(new ManualConnect
        {
            Method = Method.ConnectFilterLcr,
            UserId = GetAuthenticatedUser().Id,
        }, cancellationToken);
    }

    [HttpPut("Export")]
    [CanWrite(Application.Dtos.Account.Permission.ManualConnect)]
    [IdExistsInTable("carrierVesselId", typeof(Application.Domain.Shared.CarrierVesselConfigTable))]
    public Task<ActionResult<bool>> Export([FromQuery] long carrierVesselId, [FromQuery] IEnumerable<long> mailIds, CancellationToken cancellationToken)
    {
        // Unlike Connect, this command carries the vessel and the selected mail ids but no UserId.
        return SendCommand(new ManualConnect
        {
            Method = Method.Export,
            CarrierVesselId = carrierVesselId,
            MailIds = mailIds,
        }, cancellationToken);
    }

    [HttpGet("InstantMode")]
    [CanRead(Application.Dtos.Account.Permission.ManualConnect)]
    public Task<ActionResult<InstantModeStatusDto>> GetInstantModeStatus(CancellationToken cancellationToken)
    {
        return SendQueryCheckNull(new GetInstantModeStatusQuery(), cancellationToken);
    }

    [HttpPost("InstantMode/Sync")]
    [CanWrite(Application.Dtos.Account.Permission.ManualConnect)]
    [Audit("ICM sync requested", true)]
    public async Task<IActionResult> SyncInstantMode(CancellationToken cancellationToken)
    {
        var user = GetAuthenticatedUser();
        // The caller key is the first non-null value among Username, Email and the numeric Id. An
        // empty Username still wins over Email, because ?? skips only null. If there is no user,
        // every link is null and the key becomes "unknown".
        var userKey = user?.Username ?? user?.Email ?? user?.Id.ToString() ?? "unknown";
        var accepted = await icmSyncService.RequestSyncAsync(userKey, cancellationToken);
        // Any outcome other than Accepted becomes a 409 whose body carries the enum name as text,
        // so callers can tell the rejection reasons apart.
        if (accepted.Outcome != IcmSyncOutcome.Accepted)
        {
            return Conflict(new IcmSyncRejectedDto(accepted.Outcome.ToString()));
        }
        // The accepted response echoes the key used above, so the caller sees which identity the
        // sync was recorded under.
        return Ok(new IcmSyncAcceptedDto(accepted.RequestedAt, userKey));
    }

    [HttpGet("InstantMode/Activity")]
    [CanRead(Application.Dtos.Account.Permission.ManualConnect)]
    public async Task<ActionResult<IcmActivityDto>> GetInstantModeActivity(
        [FromQuery] bool problemsOnly = false,
        [FromQuery] int limit = 100,
        [FromQuery] long before = 0,
        [FromQuery] string view = "basic",
        CancellationToken cancellationToken = default)
    {
        // A separate Settings read check lets one endpoint serve two audiences: the result is
        // passed on so the client can leave out connection settings for callers without that
        // permission.
        var canSeeConnectionSettings = await HasPermission(
            Application.Dtos.Account.Permission.Settings,
            Application.Dtos.Account.PermissionLevel.Read,
            cancellationToken);
        // Only the exact, case-sensitive string "technical" turns the basic view off. Any other
        // value, such as "Technical", passes true. The limit and before values are forwarded
        // unchanged, with defaults of 100 and 0.
        return Ok(await icmClient.GetActivityAsync(problemsOnly, limit, before, view != "technical", canSeeConnectionSettings, cancellationToken));
    }

    /// <summary>
    /// This endpoint is a POST but needs only read permission on ManualConnect.
    /// </summary>
    [HttpPost("InstantMode/ConnectionTest")]
    [CanRead(Application.Dtos.Account.Permission.ManualConnect)]
    public async Task<ActionResult<IcmConnectionTestDto>> RunInstantModeConnectionTest(CancellationToken cancellationToken)
        => Ok(await icmConnectionTestService.RunAsync(cancellationToken));
}
