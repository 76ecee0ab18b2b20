using LanvoTec.Utils;
using MediatR;

namespace LanvoTec.Messages;

/// <summary>
/// Notification of request to send client logs.
/// </summary>
public class LanvoTecRetrieveLogs: RetrieveLogs, INotification;
