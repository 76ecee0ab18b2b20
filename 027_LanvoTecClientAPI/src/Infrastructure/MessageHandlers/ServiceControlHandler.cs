/*
 * Starts, stops or restarts Windows services in response to a ServiceControlMessage. Handle takes
 * a static semaphore so only one message is processed at a time, maps each distinct client name to
 * a Windows service name, and runs the requested action for all mapped names concurrently, waiting
 * for all of them. Unknown names are logged and skipped, cancellation ends the handler silently,
 * other errors are logged, and the semaphore is released only if it was acquired.
 */
using System.Runtime.Versioning;
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Client.API.Services.HostServiceControl;
using MediatR;
using Microsoft.Extensions.Logging;
using Serilog.Context;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers;

[SupportedOSPlatform("windows")]
public class ServiceControlHandler : INotificationHandler<ServiceControlMessage>
{
    /// <summary>
    /// Static, so it is shared by every handler instance the container creates; a count of one
    /// serializes messages.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    private readonly ILogger<ServiceControlHandler> _logger;
    private readonly IWindowsService _windowsService;
    public ServiceControlHandler(IWindowsService windowsService, ILogger<ServiceControlHandler> logger)
    {
        _windowsService = windowsService;
        _logger = logger;
    }

    public async Task Handle(ServiceControlMessage controlMessage, CancellationToken cancellationToken)
    {
        // Tracks ownership so finally never releases a semaphore that WaitAsync did not grant, for
        // example when cancellation fires while waiting; that release would throw
        // SemaphoreFullException because the maximum is one.
        var acquired = false;
        try
        {
            await _semaphore.WaitAsync(cancellationToken);
            acquired = true;
            // Pushed properties stay on the Serilog log context until disposed, so entries logged
            // below, including those from the parallel tasks, carry the handler and action.
            using var _ = LogContext.PushProperty("Handler", "ServiceControl");
            using var __ = LogContext.PushProperty("ServiceAction", controlMessage.Action);

            _logger.LogInformation("Handle ServiceControl message with action {action}", controlMessage.Action);

            // Distinct drops repeated names so no service is acted on twice in parallel; the lazy
            // Select starts each task only when WhenAll enumerates it.
            var restartTasks = controlMessage.ServiceNames
                .Distinct()
                .Select(async serviceName =>
            {
                using var ___ = LogContext.PushProperty("ClientName", serviceName);

                var windowsServiceName = ConvertToWindowsServiceName(serviceName);

                // A name missing from the map yields null and only a warning; the other services
                // still proceed.
                if (windowsServiceName is null)
                {
                    _logger.LogWarning("Unknown service {service}", serviceName);
                    return;
                }
                await PerformServiceAction(windowsServiceName, controlMessage.Action, cancellationToken);
            });

            // If any action throws, WhenAll waits for every task and then rethrows the first
            // failure, which the catch blocks below handle.
            await Task.WhenAll(restartTasks);

        }
        catch (Exception e) when (e is OperationCanceledException || e is TaskCanceledException)
        {
            // Does nothing
        }
        catch (Exception e)
        {
            // Only the message text is logged, not the exception object, so no stack trace is
            // recorded.
            _logger.LogError("Error when handling ServiceControl message: {message}", e.Message);
            return;
        }
        finally
        {
            if (acquired)
            {
                _semaphore.Release();
            }
        }

    }

    /// <summary>
    /// An action value other than Start, Stop or Restart matches no case and does nothing.
    /// </summary>
    private async Task PerformServiceAction(string serviceName, ServiceControlAction action, CancellationToken cancellationToken)
    {
        switch (action)
        {
            case ServiceControlAction.Start:
                await _windowsService.Start(serviceName, cancellationToken);
                break;
            case ServiceControlAction.Stop:
                await _windowsService.Stop(serviceName, cancellationToken);
                break;
            case ServiceControlAction.Restart:
                await _windowsService.Restart(serviceName, cancellationToken);
                break;
        }
    }

    /// <summary>
    /// Matches exact, case-sensitive client names; any name not listed returns null, which Handle
    /// logs as unknown and skips.
    /// </summary>
    private static string? ConvertToWindowsServiceName(string service)
    {
        return service switch
        {
            "GarratoSyslogCollector.Client" => "GarratoFetchClient",
            "GarratoDrive.Move.Client" => "GarratoDriveMoveClient",
            "GarratoDrive.Sync.Client" => "GarratoDriveSyncClient",
            "GarratoProtect.Client" => "GarratoProtectClient",
            "GarratoIdentityManagement.Client" => "BranoLinClient",
            "LanvoTec.BlobService.Client" => "GarratoBlobServiceClient",
            "GarratoEndpointSecurity.Client" => "GarratoEndpointSecurityClient",
            "MidaTec.Client" => "MidaTecClient",
            "GarratoIxdeTecTransmission.Client" => "GarratoTransmissionClient",
            "GarratoIxdeTecShipApi.Client" => "GarratoIxdeTecApi",
            _ => null
        };
    }
}
