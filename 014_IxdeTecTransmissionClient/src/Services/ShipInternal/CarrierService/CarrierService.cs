/*
 * Fetches the ship's current carrier over gRPC, optionally for a given destination IP. It maps the
 * reply into the domain Carrier, copying only its id and priority, and logs the fetched id.
 */
using IxdeTec.Client.Carrier;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Options;
using Client.Common.Extensions;
using Carrier = IxdeTec.Transmission.Client.DomainEntities.ShipInternal.Carrier;

namespace IxdeTec.Transmission.Client.Services.ShipInternal.CarrierService;

public class CarrierService : ICarrierService
{
    private readonly IxdeTec.Client.Carrier.Carrier.CarrierClient _client;
    private readonly ILogger<CarrierService> _logger;
    private readonly TimeSpan _callDeadlineSeconds;

    public CarrierService(IxdeTec.Client.Carrier.Carrier.CarrierClient client, ILogger<CarrierService> logger,
        IOptions<TransmissionOptions> transmissionOptions)
    {
        _client = client;
        _logger = logger;
        // Falls back to 600 seconds when the options value or its deadline setting is null; the
        // span is added to the current UTC time on each call.
        _callDeadlineSeconds =
            TimeSpan.FromSeconds(transmissionOptions.Value?.GrpcCallDeadlineSeconds ?? 600); // 10 minutes
    }

    public async Task<Carrier?> GetCurrentCarrierAsync(string? destinationIp = null)
    {
        GetCurrentCarrierRequest getCurrentCarrierRequest = new();
        destinationIp.IfNotNullOrWhiteSpace(destIp => getCurrentCarrierRequest.DestinationIp = destIp);
        
        // The deadline is an absolute UTC instant taken at call time, so a call started at time T
        // must finish by T plus the configured span. Errors from the call reach the caller without
        // being logged here.
        var carrierReply = await _client.GetCurrentCarrierAsync(getCurrentCarrierRequest,
            deadline: DateTime.UtcNow.Add(_callDeadlineSeconds));
        _logger.LogInformation("[{ClassName}] Successfully fetched current carrier, Id: {Id}", nameof(CarrierService),
            carrierReply.CarrierId);
        return new Carrier
        {
            Id = carrierReply.CarrierId,
            CarrierPriority = carrierReply.CarrierPriority
        };
    }
}
