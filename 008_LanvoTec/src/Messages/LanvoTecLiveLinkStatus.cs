using MediatR;

namespace LanvoTec.Messages;

/// <summary>
/// Status notification of Live Link connection.
/// </summary>
public class LanvoTecLiveLinkStatus(bool connected) : INotification
{
    /// <summary>
    /// Whether the client has connected.
    /// </summary>
    public bool Connected { get; } = connected;
}
