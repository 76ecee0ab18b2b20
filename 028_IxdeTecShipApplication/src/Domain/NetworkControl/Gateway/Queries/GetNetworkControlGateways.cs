/*
 * Builds the gateway list shown by the app by combining gateways from the network control client
 * with database settings. The handler asks the client for all gateways and narrows them by IP and
 * MAC when those filters are set. For each gateway it reads a tunnel priority by SQL, gets its
 * failover flags by sending GetFailoverConfigurationQuery through the mediator, and matches a
 * stored state row by IP. Non-null stored values override the client's values. A client failure is
 * passed straight back, and any exception while merging is logged and returned as
 * InternalServerError.
 */
using IxdeTec.Ship.Application.Dtos.NetworkControl.Gateway;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Services.NetworkControl;
using IxdeTec.Ship.Common.Sqlite;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using Dapper;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Queries;

public class GetNetworkControlGateways : IRequest<(IEnumerable<NCGatewayDto>, ErrorResult)>
{
    /// <summary>
    /// Null skips this filter; any other value must equal the gateway's IP exactly, and the same
    /// holds for the MAC below.
    /// </summary>
    public string GatewayIp { get; set; }
    public string GatewayMac { get; set; }
}

public class GetNetworkControlGatewaysHandler : BaseHandler,
    IRequestHandler<GetNetworkControlGateways, (IEnumerable<NCGatewayDto>, ErrorResult)>
{
    private readonly ILogger<GetNetworkControlGatewaysHandler> _logger;
    private readonly IMediator _mediator;
    private readonly INCGatewayStateRepository _gatewayStateRepository;
    private readonly INetworkControlClient _ncClient;

    public GetNetworkControlGatewaysHandler(
        DbConnection dbConnection,
        ILogger<GetNetworkControlGatewaysHandler> logger,
        IMediator mediator,
        INCGatewayStateRepository gatewayStateRepository,
        INetworkControlClient ncClient) : base(dbConnection)
    {
        _logger = logger;
        _mediator = mediator;
        _gatewayStateRepository = gatewayStateRepository;
        _ncClient = ncClient;
    }

    public async Task<(IEnumerable<NCGatewayDto>, ErrorResult)> Handle(GetNetworkControlGateways query, CancellationToken cancellationToken)
    {
        var (gateways, result) = await GetNetworkControlGateways(query, cancellationToken);
        return (gateways, result);
    }

    private async Task<(IEnumerable<NCGatewayDto>, ErrorResult)> GetNetworkControlGateways(
        GetNetworkControlGateways query, 
        CancellationToken cancellationToken)
    {
        // A non-null failure from the client ends the request before any database work is done.
        var (ncGateways, ncFailure) = await _ncClient.ListGatewaysAsync(cancellationToken);

        if (ncFailure != null)
            return ErrorResult.Failure<IEnumerable<NCGatewayDto>>(ncFailure);

        // These filters are lazy Where clauses, so they are applied only when MergeWithDbData
        // enumerates the gateways.
        if (query.GatewayIp != null)
            ncGateways = ncGateways.Where(x => x.GatewayIp == query.GatewayIp);

        if (query.GatewayMac != null)
            ncGateways = ncGateways.Where(x => x.GatewayMacAddress == query.GatewayMac);

        // Exceptions from the state repository, the SQL and the mediator calls land in the catch
        // below; a throw from the client call above is outside it.
        try
        {
            var result = await MergeWithDbData(ncGateways, cancellationToken);
            return ErrorResult.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get gateway states from database");
            return ErrorResult.Failure<IEnumerable<NCGatewayDto>>
            (new ErrorResult(System.Net.HttpStatusCode.InternalServerError, ""));
        }
    }

    //Match NC gateways with what we want to have in app
    private async Task<List<NCGatewayDto>> MergeWithDbData(IEnumerable<NetworkControlListGatewaysResponseDto> ncGateways, CancellationToken cancellationToken)
    {
        var gateways = new List<NCGatewayDto>();
        // All stored states are loaded once and then searched in memory for each gateway, rather
        // than queried per gateway.
        var dbStates = await _gatewayStateRepository.GetAll();

        foreach (var gw in ncGateways)
        {
            // Priority and permissions each take a database round trip per gateway, awaited one
            // after another.
            var priority = await GetGatewayPriority(gw.CarrierVesselId);

            var (permissions, error) = await _mediator.Send(new GetFailoverConfigurationQuery
            {
                CarrierVesselId = gw.CarrierVesselId
            }, cancellationToken);
            // A failed permission lookup is not fatal: it is logged, and the three failover flags
            // then default to false.
            if (error != null)
            {
                _logger.LogWarning("Failed to get permissions for gateway with CarrierVesselId: {CarrierVesselId}, using default values", gw.CarrierVesselId);
            }

            var gateway = new NCGatewayDto
            {
                CarrierVesselId = gw.CarrierVesselId,
                GatewayMacAddress = gw.GatewayMacAddress,
                GatewayIp = gw.GatewayIp,
                Name = gw.Name,
                Approved = gw.Approved,
                Priority = priority,
                AllowOverride = error == null ? permissions.AllowOverride : false,
                AllowAutoTest = error == null ? permissions.AllowAutoTest : false,
                InitAsOnline = error == null ? permissions.InitAsOnline : false,
            };

            // The first stored row with the same IP wins. Its Enable replaces Approved, and its
            // Override, Online and OverrideExpiration replace the gateway's values; each
            // replacement happens only when the stored value is non-null.
            var dbCache = dbStates.FirstOrDefault(x => x.GatewayIp == gateway.GatewayIp);
            if (dbCache != null)
            {
                gateway.Approved = dbCache.Enable ?? gateway.Approved;
                gateway.Overridden = dbCache.Override ?? gateway.Overridden;
                gateway.Online = dbCache.Online ?? gateway.Online;
                gateway.OverrideExpiration = dbCache.OverrideExpiration ?? gateway.OverrideExpiration;
            }

            gateways.Add(gateway);
        }
        return gateways;
    }

    /// <summary>
    /// Reads the tunnel ranks joined to one carrier vessel configuration and reduces them to a
    /// single priority. It returns int.MaxValue when no row is found.
    /// </summary>
    private async Task<int> GetGatewayPriority(double carrierVesselId)
    {
        const string sql = """
                           SELECT DCT_TUNNELRANK Priority,
                               cvc.CVC_DESCRIPTION Description,
                               cvc.CVC_CARRIERVESSELID CarrierVesselId
                           FROM DV_CARRIERVESSELCONF cvc JOIN DV_DUACORETUNNEL dct
                               ON cvc.CVC_CARRIERVESSELID = dct.CVC_CARRIERVESSELID
                           WHERE cvc.CVC_CARRIERVESSELID = :carrierVesselId
                           """;

        var result = await _dbConnection.QueryAsync<GatewayPriorityDto>(sql, new { carrierVesselId });

        // With no tunnel row the gateway gets int.MaxValue, the value the warning calls the lowest
        // priority.
        if (result == null || !result.Any())
        {
            _logger.LogWarning("No priority found for CVC {CarrierVesselId}, setting lowest priority", carrierVesselId);
            return int.MaxValue;
        }

        // Several tunnel rows are averaged and rounded down. For example, ranks 2 and 5 average to
        // 3.5, which is floored to 3.
        var priority = result.Count() == 1 ? result.First().Priority : (int) Math.Floor(result.Average(x => x.Priority));
        return priority;
    }

    /// <summary>
    /// Dapper maps the priority query's rows onto this class; only Priority is read by
    /// GetGatewayPriority.
    /// </summary>
    private class GatewayPriorityDto
    {
        public int Priority { get; set; }
        public string Description { get; set; }
        public long CarrierVesselId { get; set; }
    }
}
