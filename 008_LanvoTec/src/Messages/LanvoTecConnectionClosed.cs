using MediatR;

namespace LanvoTec.Messages;

/// <summary>
/// Send when connection to live link server broke.
/// </summary>
public class LanvoTecConnectionClosed: INotification;
