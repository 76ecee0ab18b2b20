/*
 * Pushes live connection status to clients over a WebSocket. Each controller instance owns its own
 * trigger loop. Changes from the cache provider and from the status tracker both fire that loop,
 * and each firing leads IcmStatusSocket to send a fresh message built by GetStatusMessage. Event
 * handlers are attached in the constructor and removed in Dispose, because the shared provider and
 * tracker would otherwise keep references to a finished controller and keep firing its loop.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.API.Services.Icm;
using IxdeTec.Ship.Application.Cache;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Controllers;

[ApiController]
public class LiveConnectionController : BaseController
{
    private readonly IShipApiCacheProvider _shipApiCacheProvider;
    private readonly IIcmStatusTracker _icmStatusTracker;
    private readonly IHostApplicationLifetime _applicationLifetime;
    /// <summary>
    /// This loop is created once per controller instance, so each socket connection has its own
    /// loop and is not shared with other clients.
    /// </summary>
    private readonly CoalescingTriggerLoop _pushLoop = new();

    public LiveConnectionController(IMediator mediator, IShipApiCacheProvider shipApiCacheProvider,
                                    IIcmStatusTracker icmStatusTracker,
                                    IHostApplicationLifetime applicationLifetime,
                                    ILogger<BaseController> logger): base(mediator, logger)
    {
        _shipApiCacheProvider = shipApiCacheProvider;
        _shipApiCacheProvider.OnLiveConnectionChanged += OnLiveConnectionChanged;

        _icmStatusTracker = icmStatusTracker;
        // The loop's Trigger method is subscribed directly, and this same delegate is removed in
        // Dispose.
        _icmStatusTracker.Changed += _pushLoop.Trigger;

        _applicationLifetime = applicationLifetime;
    }
    
    [HttpGet("/ws/status")]
    [CanRead(Permission.ProbeTransportationData)]
    public async Task GetLiveConnectionStatus(CancellationToken cancellationToken)
    {
        if (HttpContext.WebSockets.IsWebSocketRequest is not true)
        {
            // A plain HTTP request gets 400 with no body, and no socket is opened.
            HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        // The using declaration disposes the socket once RunAsync finishes, after the controller
        // has run to completion.
        using var webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();
        // Both the request's token and the host's stopping token are handed to the socket runner.
        await IcmStatusSocket.RunAsync(webSocket, _pushLoop, GetStatusMessage,
            cancellationToken, _applicationLifetime.ApplicationStopping);
    }

    private async Task<string> GetStatusMessage()
    {
        var liveConnection = await _shipApiCacheProvider.GetLiveConnectionAsync();
        // With no cached live connection the payload is an empty object; otherwise the DTO is
        // serialized, and AsObject requires it to serialize as a JSON object rather than an array
        // or a value.
        var payload = liveConnection is null ? new JsonObject() : JsonSerializer.SerializeToNode(liveConnection)!.AsObject();
        // The tracker snapshot is added under "Icm" after the DTO's own fields, so a DTO property
        // with that name would be overwritten; with no live connection the message is just {"Icm":
        // ...}.
        payload["Icm"] = JsonSerializer.SerializeToNode(_icmStatusTracker.GetSnapshot());
        return payload.ToJsonString();
    }

    /// <summary>
    /// The changed value is ignored, because GetStatusMessage reads the cache again when it builds
    /// the message.
    /// </summary>
    private void OnLiveConnectionChanged(LiveConnectionDto? _) => _pushLoop.Trigger();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // These removals must match the subscriptions in the constructor exactly, or the
            // long-lived provider and tracker keep this instance reachable.
            _shipApiCacheProvider.OnLiveConnectionChanged -= OnLiveConnectionChanged;
            _icmStatusTracker.Changed -= _pushLoop.Trigger;
        }

        base.Dispose(disposing);
    }
}
