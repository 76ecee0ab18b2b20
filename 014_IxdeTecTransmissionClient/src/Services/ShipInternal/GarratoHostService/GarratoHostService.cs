/*
 * Lists the hosts known to the host gRPC service and maps them to domain host objects with
 * Mapster; the environment resolver checks their IPs to decide which environment is running.
 */
using Client.Common.Extensions;
using IxdeTec.Client.GarratoHost;
using IxdeTec.Transmission.Client.Configurations;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Mapster;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.ShipInternal.GarratoHostService;

public class GarratoHostService : IGarratoHostService
{
    private readonly GarratoHost.GarratoHostClient _client;
    private readonly TimeSpan _callDeadlineSeconds;

    public GarratoHostService(
        GarratoHost.GarratoHostClient client,
        IOptions<TransmissionOptions> transmissionOptions)
    {
        _client = client;
        _callDeadlineSeconds = TimeSpan.FromSeconds(transmissionOptions.Value?.GrpcCallDeadlineSeconds ?? 600);
    }

    public async Task<IEnumerable<DomainEntities.ShipInternal.GarratoHost>> ListGarratoHostsAsync()
    {
        // This is a server-streaming call: the deadline, 600 seconds by default, covers reading
        // the whole stream, and the stream is read through before the mapping step.
        var reply = _client.ListGarratoHosts(new Empty(), deadline: DateTime.UtcNow.Add(_callDeadlineSeconds));
        var grpcReply = await reply.ResponseStream.ReadAllAsync().ToEnumerable();
        return grpcReply.Adapt<IEnumerable<DomainEntities.ShipInternal.GarratoHost>>();
    }
}
