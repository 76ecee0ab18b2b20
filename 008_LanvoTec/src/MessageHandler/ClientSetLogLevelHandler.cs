/*
 * Acts on Live Link notifications published through MediatR, but only on the set-log-level topic.
 * It deserializes the JSON body and assigns its level to the shared Serilog level switch, so the
 * minimum log level changes while the application runs.
 */
using System.Text.Json;
using LanvoTec.ClientNotification.Message;
using LanvoTec.Messages;
using LanvoTec.Serilog;
using MediatR;
using Microsoft.Extensions.Logging;

namespace LanvoTec.MessageHandler;

internal class ClientSetLogLevelHandler : INotificationHandler<LanvoTecNotification>
{
    private readonly ILogger<ClientSetLogLevelHandler> _logger;

    public ClientSetLogLevelHandler(ILogger<ClientSetLogLevelHandler> logger)
    {
        _logger = logger;
    }
    
    public async Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
    {
        if (notification.Topic != "ClientAction.SetLogLevel") return;
        
        try
        {
            var message = JsonSerializer.Deserialize<SetLogLevelMessage>(notification.Message);
            
            _logger.LogInformation("Received SetLogLevel action: Set loglevel to: {LogLevel}", message!.LogLevel);

            LanvoTecLoggingConfiguration.LogLevelSwitch.MinimumLevel = message.LogLevel;
        }
        catch (Exception ex)
        {
            // A malformed body ends here, as does a JSON null body, which throws at the
            // dereference in the log call; the error is logged and the previous level stays in
            // effect.
            _logger.LogError("Failed to parse SetLogLevel message: {ExceptionMessage}", ex.Message);
        }
    }
}
