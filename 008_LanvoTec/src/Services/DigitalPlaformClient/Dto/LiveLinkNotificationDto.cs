/*
 * Read as JSON from the agent's liveLinkNotification/{topic} route.
 */
namespace LanvoTec.Services.DigitalPlaformClient.Dto;

public class LiveLinkNotificationDto
{
    public string Topic { get; set; }
    public string Message { get; set; }
    public DateTimeOffset Timestamp { get; set; }
}
