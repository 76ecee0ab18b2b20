using IxdeTec.Ship.Application.Dtos.Carrier;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Services.NetworkControl;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

/// <summary>
/// Handler of GetCurrentCarrierQuery; its name is also the log category of the usage queries
/// (GetDailyUsageHandler, GetPeriodUsageHandler).
/// With Network Control on, the carrier is the one of the first route (by rank) to the destination
/// whose gateway Network Control lists as approved; when no route serves it, or Network Control is
/// off, it is the default carrier. Network Control unreachable answers 503, as ConnectAsync says.
/// A null carrier with no error means Network Control named a carrier the database does not hold.
/// </summary>
public class GetCurrentCarrierQueryHandler : BaseHandler, IRequestHandler<GetCurrentCarrierQuery, (CarrierDto, ErrorResult)>
{
    private readonly INetworkControlClient _networkControlClient;
    private readonly ILogger<GetCurrentCarrierQueryHandler> _logger;

    public GetCurrentCarrierQueryHandler(DbConnection dbConnection, INetworkControlClient networkControlClient,
        ILogger<GetCurrentCarrierQueryHandler> logger) : base(dbConnection)
    {
        _networkControlClient = networkControlClient;
        _logger = logger;
    }

    public async Task<(CarrierDto, ErrorResult)> Handle(GetCurrentCarrierQuery query, CancellationToken cancellationToken)
    {
        var (networkControlEnabled, enabledError) = await _networkControlClient.IsEnabledAsync(cancellationToken);
        if (enabledError is not null)
        {
            return ErrorResult.Failure<CarrierDto>(enabledError);
        }

        if (networkControlEnabled)
        {
            var (_, connectError) = await _networkControlClient.ConnectAsync(cancellationToken);
            if (connectError is not null)
            {
                return ErrorResult.Failure<CarrierDto>(connectError);
            }

            var (gateways, gatewaysError) = await _networkControlClient.ListGatewaysAsync(cancellationToken);
            if (gatewaysError is not null)
            {
                return ErrorResult.Failure<CarrierDto>(gatewaysError);
            }

            // Without a destination the ship's server (the first Garrato host) is asked for when
            // ForServer is set; otherwise any route serves.
            var destination = query.DestinationIp;
            if (destination is null && query.ForServer)
            {
                destination = await _dbConnection.QueryFirstOrDefaultAsync<string>(
                    "SELECT DUH_IP FROM DV_DUALOGHOST ORDER BY DUH_DUALOGHOSTID");
            }

            var approved = gateways.Where(g => g.Approved).Select(g => (long)g.CarrierVesselId).ToHashSet();
            var routes = await _dbConnection.QueryAsync<(long CarrierVesselId, string Destination)>(
                @"SELECT CVC_CARRIERVESSELID, DCT_DESTNETMASK
                    FROM DV_DUACORETUNNEL
                    WHERE NVL(DCT_ROWSTATUS, 0) = 0 AND NVL(DCT_BLOCK, 0) = 0 AND CVC_CARRIERVESSELID IS NOT NULL
                    ORDER BY DCT_TUNNELRANK ASC");

            foreach (var route in routes)
            {
                if (!approved.Contains(route.CarrierVesselId) || !Serves(route.Destination, destination))
                {
                    continue;
                }

                _logger.LogDebug("[{Class}] Network Control routes {Destination} through carrier {CarrierVesselId}",
                    nameof(GetCurrentCarrierQueryHandler), destination, route.CarrierVesselId);
                return ErrorResult.Success(await GetCarrier(route.CarrierVesselId));
            }
        }

        var defaultCarrierId = await _dbConnection.QueryFirstOrDefaultAsync<long?>(
            "SELECT VES_DEFAULTCARRIERVESSELID FROM DV_VESSEL");
        var carrier = defaultCarrierId is null ? null : await GetCarrier(defaultCarrierId.Value);

        return carrier is null
            ? ErrorResult.Failure<CarrierDto>(HttpStatusCode.NotFound, "No default carrier")
            : ErrorResult.Success(carrier);
    }

    private Task<CarrierDto> GetCarrier(long carrierVesselId)
    {
        return _dbConnection.QueryFirstOrDefaultAsync<CarrierDto>(
            GetCarrierQueryHandler.CarrierSql + " WHERE cvc.CVC_CARRIERVESSELID = :carrierVesselId", new { carrierVesselId });
    }

    /// <summary>A route's destination network ("a.b.c.d/n") holds the address; no destination fits any route.</summary>
    private static bool Serves(string network, string destination)
    {
        if (destination is null || string.IsNullOrEmpty(network))
        {
            return true;
        }

        return IPNetwork.TryParse(network, out var ipNetwork) && IPAddress.TryParse(destination, out var address) &&
               ipNetwork.Contains(address);
    }
}
