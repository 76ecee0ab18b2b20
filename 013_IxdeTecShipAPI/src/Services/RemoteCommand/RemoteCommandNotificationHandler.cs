/*
 * Turns a notification into a remote command and reports its outcome: the message JSON is
 * deserialized into T, sent through MediatR, which yields a result or an error, and the outcome is
 * wrapped in a response with Failed or Succeeded status, serialized and posted over HTTP. Failures
 * anywhere on that path are logged and not rethrown, so callers never see an exception.
 */
using IxdeTec.Ship.API.Grpc;
using LanvoTec.ClientCommon.Upload;
using IxdeTec.Ship.Application.Domain.RemoteCommand;
using LanvoTec.Messages;
using System.Net.Http.Json;
using System.Text.Json;

namespace IxdeTec.Ship.API.Services.RemoteCommand;

public class RemoteCommandNotificationHandler : IRemoteCommandNotificationHandler
{
    private readonly ILogger<RemoteCommandNotificationHandler> _logger;
    private readonly HttpClient _httpClient;
    private readonly MediatR.IMediator _mediator;

    public RemoteCommandNotificationHandler(
        ILogger<RemoteCommandNotificationHandler> logger,
        [FromKeyedServices(ClientCommonConsts.HttpClientKeyedServiceName)] HttpClient httpClient,
        MediatR.IMediator mediator)
    {
        _logger = logger;
        _httpClient = httpClient;
        _mediator = mediator;
    }

    public async Task Handle<T>(LanvoTecNotification commandNotification,
        CancellationToken cancellationToken)
    where T : HandleRemoteCommandBase
    {
        try
        {
            var command = JsonSerializer.Deserialize<T>(commandNotification.Message);
            
            var (result, error) = await _mediator.Send(command!, cancellationToken);

            object? response;
            string status;

            // A non-null error decides the outcome even if a result came back; only the error's
            // message is sent, not the error object.
            if (error != null)
            {
                _logger.LogWarning("[{Service}] Failed to handle remote command: {Error}", nameof(RemoteCommandNotificationHandler), 
                    error);
                
                status = RemoteCommandNotificationResponseStatus.Failed;

                response = error.Message;
            }
            else
            {
                _logger.LogInformation("[{Service}] Successfully handled remote command", nameof(RemoteCommandNotificationHandler));
                
                status = RemoteCommandNotificationResponseStatus.Succeeded;

                response = result;
            }

            // The command's Id is echoed so the receiver can match this response to the command it
            // sent.
            var notificationResponse = new RemoteCommandNotificationResponse
            {
                Id = command!.Id,
                Response = response!,
                Status = status
            };

            var resultJson = JsonSerializer.Serialize(notificationResponse);

            await SendResponseToLinkTransfer(resultJson, cancellationToken);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "[{Service}] Error when handling remote command", nameof(RemoteCommandNotificationHandler));
        }
    }

    private async Task SendResponseToLinkTransfer(string resultJson, CancellationToken cancellationToken)
    {
        // The relative path is resolved against the keyed client's base address; the body keeps
        // StringContent's text/plain type, with the JSON type declared in the transfer MIME header
        // instead.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/transfertask")
        {
            Content = new StringContent(resultJson, System.Text.Encoding.UTF8)
        };
        request.Headers.Add("Garrato-Transfer-Version", "1");
        request.Headers.Add("Garrato-Transfer-Topic", "email-command-response");
        request.Headers.Add("Garrato-Transfer-MIME", "application/json");
        
        var response = await _httpClient.SendAsync(request, cancellationToken);

        // A non-success status throws here and lands in the catch in Handle, where it is logged.
        response.EnsureSuccessStatusCode();
    }
}
