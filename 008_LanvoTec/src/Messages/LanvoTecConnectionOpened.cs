using MediatR;

namespace LanvoTec.Messages;

/// <summary>
/// Send when connection to live link server is established.
/// </summary>
public class LanvoTecConnectionOpened: INotification;
