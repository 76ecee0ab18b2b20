/*
 * Drains audit events from the in-memory buffer it shares with the rest of the application and
 * posts each one to a remote API. ExecuteAsync polls the buffer every 100 ms while it is empty and
 * checks each event's EventType. Gateway connection events go to PostAuditEvent, which builds a
 * fresh authenticated HttpClient for each call through CreateClientPublicHttpClient. Any failure
 * other than shutdown puts the event back with Add and pauses 10 seconds before the next read, so
 * an event is retried until it posts. Events of any other type are logged and dropped.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using IxdeTec.Ship.API.Services.AuditEvent;
using IxdeTec.Ship.API.Services.AuditEvent.Types;
using LanvoTec.Services.DigitalPlaformClient;

namespace IxdeTec.Ship.API.Background;

public class AuditEventSenderWorker : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AuditEventMemoryBuffer _auditEventMemoryBuffer;
    private readonly ILogger<AuditEventSenderWorker> _logger;

    public AuditEventSenderWorker(IServiceProvider serviceProvider, IHttpClientFactory httpClientFactory, AuditEventMemoryBuffer auditEventMemoryBuffer, ILogger<AuditEventSenderWorker> logger)
    {
        _serviceProvider = serviceProvider;
        _httpClientFactory = httpClientFactory;
        _auditEventMemoryBuffer = auditEventMemoryBuffer;
        _logger = logger;
    }
    
    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Starting background worker for posting audit events to cloud.",
            nameof(AuditEventSenderWorker));

        while (!cancellationToken.IsCancellationRequested)
        {
            // An empty buffer costs a 100 ms wait per pass. This delay sits outside the try
            // blocks, so cancellation during it throws out of ExecuteAsync rather than reaching
            // the catches below.
            if (!_auditEventMemoryBuffer.TryGet(out var auditEvent))
            {
                await Task.Delay(100, cancellationToken);
                continue;
            }

            // A successful TryGet can still yield null. Such an entry is dropped, not re-queued.
            if (auditEvent is null)
            {
                _logger.LogCritical("[{ClassName}] Ignoring audit event due to null-value or type mismatch. This is a programming error",
                    nameof(AuditEventSenderWorker));
                continue;
            }
            
            try
            {
                var sw = Stopwatch.StartNew();
                _logger.LogInformation("[{ClassName}] Posting {auditType} audit event.", nameof(AuditEventSenderWorker),
                    auditEvent.EventType.Name);

                // This is an exact type match, so a subtype of GatewayConnectionAuditEvent falls
                // to the else branch. If Content is not that type, the cast throws
                // InvalidCastException, which lands in the general catch and re-queues the event.
                if (typeof(GatewayConnectionAuditEvent) == auditEvent.EventType)
                {
                    await PostAuditEvent((GatewayConnectionAuditEvent)auditEvent.Content, cancellationToken);
                }
                else
                {
                    // Log but do not retry. Because this is a programming error
                    _logger.LogCritical("[{ClassName}] Invalid audit event type: '{eventType}'. This is a programming error. Audit event sending is not retried.",
                        nameof(AuditEventSenderWorker), auditEvent.EventType.Name);
                    // continue skips both the success log and the re-queue, so the event is
                    // discarded.
                    continue;
                }
                
                _logger.LogInformation(
                    "[{ClassName}] Successfully posted {auditType} audit event. Duration: {durationMs} ms.",
                    nameof(AuditEventSenderWorker),
                    auditEvent.EventType.Name, sw.ElapsedMilliseconds);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The filter means only this worker's own token stops the loop. A cancellation
                // from elsewhere, such as an HttpClient timeout, falls to the general catch and is
                // retried.
                _logger.LogInformation("[{ClassName}] Stopping background service.", nameof(AuditEventSenderWorker));
                break; // stop entire service
            }
            catch (Exception ex)
            {
                var retryTime = TimeSpan.FromSeconds(10);
                _logger.LogWarning(
                    "[{ClassName}] Error when posting audit event. Adding back to queue and retrying in {RetryTime}. Error: {Error}",
                    nameof(AuditEventSenderWorker), retryTime, ex.Message);
                // The event is re-added before the wait. If shutdown is requested during the
                // 10-second delay, the delay throws and ExecuteAsync ends with the event still in
                // the buffer.
                _auditEventMemoryBuffer.Add(auditEvent);
                await Task.Delay(retryTime, cancellationToken);
            }

            auditEvent = null;
        }

        _logger.LogInformation("[{ClassName}] Stopped background worker for posting audit events to cloud.",
            nameof(AuditEventSenderWorker));
    }

    /// <summary>
    /// Resolves the client service from a new async scope on each call, so the token and server URL
    /// are looked up for every post rather than kept in fields. The returned client comes from the
    /// factory, not the scope, so it stays usable after the scope is disposed.
    /// </summary>
    private async Task<HttpClient> CreateClientPublicHttpClient(string serviceName)
    {
        // NOTE: this functionality is hardcoded here to avoid having to restart the background service when tokens expire
        await using var scope = _serviceProvider.CreateAsyncScope();
        var dpService = scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>();
        var token = await dpService.GetToken(forceNewToken: false);
        var client = _httpClientFactory.CreateClient();
        // ??= only asks for the server URL when the factory-made client has no base address;
        // serviceName selects which server is returned.
        client.BaseAddress ??= await dpService.GetServerUrl(serviceName);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
    
    private async Task PostAuditEvent(GatewayConnectionAuditEvent auditEvent,
        CancellationToken cancellationToken)
    {
        var httpClient = await CreateClientPublicHttpClient("nc-client-public-api");
        // Trailing slashes are trimmed before the fixed path is appended, so a base ending in '/'
        // does not give a double slash. A null BaseAddress leaves just the relative path.
        var endpointAddress = httpClient.BaseAddress?.ToString().TrimEnd('/') + "/api/v1/Installation/GatewayState/ConnectionStatus";

        // Serialized with default options, so the JSON property names are TimeUtc, CarrierVesselId
        // and IsOnline exactly as written here.
        var payload = JsonSerializer.Serialize(new
        {
            TimeUtc = auditEvent.TimeUtc,
            CarrierVesselId = auditEvent.CarrierVesselId,
            IsOnline = auditEvent.IsOnline

        });
        
        var content = new StringContent(payload, Encoding.UTF8, "application/json");
        
        var response = await httpClient.PostAsync(endpointAddress, content, cancellationToken);

        // A non-success status becomes an exception, so ExecuteAsync re-queues and retries the
        // event. The response body is not read.
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"Failed to post gateway connection status for CvcId: {auditEvent.CarrierVesselId}, status code: {response.StatusCode}");
        }
    }
}
