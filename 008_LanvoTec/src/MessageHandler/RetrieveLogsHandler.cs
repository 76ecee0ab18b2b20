/*
 * Handles a LanvoTecRetrieveLogs notification by choosing the log files and lines it asks for
 * through RetrieveLogHelper. It sends them to the server through IClientLoggingService, together
 * with the requested service name, start and length. Any failure is only logged as a warning, so
 * the notification publisher never sees an exception from this handler.
 */
using LanvoTec.Messages;
using LanvoTec.Services.ClientLoggingService;
using LanvoTec.Services.ClientLoggingService.Dto;
using LanvoTec.Utils;
using MediatR;
using Microsoft.Extensions.Logging;

namespace LanvoTec.MessageHandler;

/// <summary>
/// Answers a RetrieveLogs request by sending the asked span of the JSON logs to the server.
/// </summary>
internal class RetrieveLogsHandler : INotificationHandler<LanvoTecRetrieveLogs>
{
    private readonly IClientLoggingService _clientLoggingService;
    private readonly ILogger<RetrieveLogsHandler> _logger;

    public RetrieveLogsHandler(IClientLoggingService clientLoggingService, ILogger<RetrieveLogsHandler> logger)
    {
        _clientLoggingService = clientLoggingService;
        _logger = logger;
    }

    public async Task Handle(LanvoTecRetrieveLogs notification, CancellationToken cancellationToken)
    {
        try
        {
            // ToList below runs any deferred reading inside the try, so read errors are caught as
            // well.
            var lines = RetrieveLogHelper.GetLogs(notification, RetrieveLogHelper.GetFiles(notification));
            await _clientLoggingService.SendLogsToServer(new ClientLogs
            {
                ServiceName = notification.ServiceName,
                Start = notification.Start,
                Length = notification.Length,
                LogLines = lines.ToList()
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            // Only the message is logged, without the stack trace.
            _logger.LogWarning("Failed to send logs to the server: {ExceptionMessage}", ex.Message);
        }
    }
}
