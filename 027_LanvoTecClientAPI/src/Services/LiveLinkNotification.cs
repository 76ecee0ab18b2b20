/*
 * Holds one immutable topic and message pair, stamped with the UTC time it was created. The
 * private constructor makes Create the only way to build one.
 */
namespace LanvoTec.Client.API.Services;

public class LiveLinkNotification
{
    public string Topic { get; }
    public string Message { get; }

    public DateTimeOffset Timestamp { get; }

    private LiveLinkNotification(string topic, string message)
    {
        Topic = topic;
        Message = message;
        Timestamp = DateTimeOffset.UtcNow;
    }

    public static LiveLinkNotification Create(string topic, string message)
    {
        return new LiveLinkNotification(topic, message);
    }
}
