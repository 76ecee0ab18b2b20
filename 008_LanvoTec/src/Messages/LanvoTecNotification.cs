using MediatR;

namespace LanvoTec.Messages;

/// <summary>
/// Carries a Live Link notification.
/// </summary>
public class LanvoTecNotification : INotification
{
    /// <summary>
    /// Constructs a new Live Link notification message.
    /// </summary>
    /// <param name="topic">Sent topic.</param>
    /// <param name="message">Sent message.</param>
    public LanvoTecNotification(string topic, string message)
    {
        // Both arrays of text are stored as given; the message is raw text whose format depends on
        // the topic.
        Message = message;
        Topic = topic;
    }

    /// <summary>
    /// Live Link sent topic.
    /// </summary>
    public string Topic { get; }
    
    /// <summary>
    /// Live Link sent message.
    /// </summary>
    public string Message { get; }
}
