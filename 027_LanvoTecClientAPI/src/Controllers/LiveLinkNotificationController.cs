/*
 * Answers two read-only LiveLink queries under "liveLinkNotification": the latest notification
 * held for a topic, and whether the LiveLink connection is up. Both are looked up synchronously
 * from injected services, and this controller holds no state of its own.
 */
using LanvoTec.Client.API.HostedServices.LiveLink;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Services;
using LanvoTec.Client.API.Services.Base;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Controllers;

[Route("liveLinkNotification")]
[ApiController]
public class LiveLinkNotificationController : ControllerBase
{
    private readonly ILiveLinkNotificationService _liveLinkNotificationService;
    private readonly IConnectionStatusProvider _connectionStatusProvider;
    private readonly ILogger<LiveLinkNotificationController> _logger;

    public LiveLinkNotificationController(
            ILiveLinkNotificationService liveLinkNotificationService,
            IConnectionStatusProvider connectionStatusProvider,
            ILogger<LiveLinkNotificationController> logger)
    {
        _liveLinkNotificationService = liveLinkNotificationService;
        _connectionStatusProvider = connectionStatusProvider;
        _logger = logger;
    }

    /// <summary>
    /// Gets the notification for a topic.
    /// </summary>
    [HttpGet("{topic}")]
    [ProducesResponseType(200, Type = typeof(LiveLinkNotification))]
    [ProducesResponseType(204)]
    public ActionResult<LiveLinkNotification> GetNotification([FromRoute] string topic)
    {
        _logger.LogInformation("Handling request LiveLink topic {Topic}.", topic);
        var maybeNotification = _liveLinkNotificationService.GetLiveLinkNotification(topic);
        // When no notification is held for the topic, the answer is 204 with an empty body instead
        // of 404 or a null payload.
        if (!maybeNotification.HasValue)
        {
            return NoContent();
        }

        return Ok(maybeNotification.Value);
    }

    /// <summary>
    /// Gets the status of the LiveLink connection.
    /// </summary>
    /// <returns>True if the connection to LiveLink can be established, otherwise, false.</returns>
    [HttpGet] 
    [ProducesResponseType(200, Type = typeof(bool))]
    public ActionResult<bool> GetConnectionStatus()
    {
        _logger.LogDebug("[LiveLinkNotificationController] Checking connection status.");

        // The bool is converted implicitly to ActionResult<bool>, so both true and false are sent
        // as a 200 body.
        return _connectionStatusProvider.IsConnected();
    }
}
