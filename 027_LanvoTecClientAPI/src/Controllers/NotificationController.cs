/*
 * Takes a desktop notification over HTTP and passes it to MediatR as a LiveLinkNotificationMessage
 * addressed to the "LanvoTec.DesktopNotification" service. The whole DTO is serialized to JSON and
 * carried as the message text under a fixed topic.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using LanvoTec.Client.API.Controllers.v1.Dto;
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Client.API.Model.Config.API;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Controllers;

[Route("notification")]
[ApiController]
public class NotificationController : ControllerBase
{
    private readonly ILogger<NotificationController> _logger;
    private readonly IMediator _mediator;
        
    public NotificationController(
        ILogger<NotificationController> logger,
        IMediator mediator)
    {
        _logger = logger;
        _mediator = mediator;
    }
    
    [HttpPost]
    [ProducesResponseType(typeof(string), 200)]
    public async Task<IActionResult> PostDesktopNotification([FromBody] NotificationDto notification)
    {
        _logger.LogInformation("Posting desktop notification with title: {title}", notification.Title);
        // The JSON text of the entire incoming DTO becomes the message payload, so receivers must
        // deserialize it to get the title and the other fields.
        var serialized = JsonSerializer.Serialize(notification);

        var dto = new NotifyDto()
        {
            Topic = "LanvoTec.DesktopNotification.Publish",
            Message = serialized,
            ServiceNames = new[] { "LanvoTec.DesktopNotification" }
        };
            
            
        // Any exception thrown during publishing is logged as a warning and swallowed, so the
        // caller gets 200 whether or not delivery succeeded.
        try
        {
            await _mediator.Publish(new LiveLinkNotificationMessage(dto.Topic, dto.Message, dto.ServiceNames));
        }
        catch (Exception e)
        {
            _logger.LogWarning("Could not send message with topic {topic} and message {message} to services {services}. Got exception {exception}", dto.Topic, dto.Message, string.Join(", ", dto.ServiceNames), e.Message);
        }

        return Ok();
    }
}
