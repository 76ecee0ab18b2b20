/*
 * Asks the ship service for its id, serial and data directory over gRPC and returns them as a
 * ShipInfo. The call is bounded by the configured deadline, with a 600-second fallback.
 */
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.ShipInternal.ShipService;

public class ShipService : IShipService
{
    private readonly IxdeTec.Client.Ship.Ship.ShipClient _client;
    private readonly TimeSpan _callDeadlineSeconds;

    public ShipService(IxdeTec.Client.Ship.Ship.ShipClient client, IOptions<TransmissionOptions> transmissionOptions)
    {
        _client = client;
        _callDeadlineSeconds =
            TimeSpan.FromSeconds(transmissionOptions.Value?.GrpcCallDeadlineSeconds ?? 600); // 10 minutes
    }

    public async Task<ShipInfo> GetShipInfoAsync()
    {
        var shipInfoReply = await _client.GetShipInfoAsync(new Empty(), deadline: DateTime.UtcNow.Add(_callDeadlineSeconds));
        // The reply fields are passed by position, so their order must match the ShipInfo
        // constructor.
        return new ShipInfo(shipInfoReply.Id, shipInfoReply.Serial, shipInfoReply.DataDir);
    }
}
