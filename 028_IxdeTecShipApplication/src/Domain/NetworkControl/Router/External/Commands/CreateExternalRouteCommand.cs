/*
 * Creates an external route row in DV_DUACORETUNNEL for the current vessel and returns its new id.
 * The handler gets the vessel id from BaseHandler and draws an id from a sequence. It then picks
 * the next rank above 999 and inserts one row tied to the vessel's DV_DUACORECONFIG entry. The
 * insert must affect exactly one row; any other count returns id 0 with a BadRequest result.
 */
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.External.Commands;

public class CreateExternalRouteCommand : IRequest<(long Id, ErrorResult Result)>
{
    public CreateExternalRouteDto ExternalRoute { get; set; }
}

public class CreateExternalRouteHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<CreateExternalRouteCommand, (long Id, ErrorResult Result)>
{
    /// <summary>
    /// The new route goes last among the external routes (ranks > 999) of the ship's Network Control.
    /// </summary>
    public async Task<(long Id, ErrorResult Result)> Handle(CreateExternalRouteCommand command, CancellationToken cancellationToken)
    {
        var route = command.ExternalRoute;
        var vesselId = await GetVesselId();
        // Puts the vessel id in the leading digits of the new id: vessel 7 with sequence value 42
        // gives 7000000042.
        var id = await _dbConnection.ExecuteScalarAsync<long>(
            "SELECT (:VesselId * 1000000000) + DV_DUACORETUNNEL_SEQ.NEXTVAL FROM DUAL", new { VesselId = vesselId });
        // Only rows with a status below 2 are counted. When there is no such external rank, NVL
        // yields 1000, so the first route gets rank 1001.
        var rank = await _dbConnection.ExecuteScalarAsync<int>(
            "SELECT NVL(MAX(DCT_TUNNELRANK), 1000) + 1 FROM DV_DUACORETUNNEL WHERE DCT_TUNNELRANK > 999 AND NVL(DCT_ROWSTATUS, 0) < 2");

        // INSERT ... SELECT takes DUA_DUACOREID from the vessel's config row. With no such row,
        // nothing is inserted and the check below fails.
        var query = @"INSERT INTO DV_DUACORETUNNEL (DCT_DUACORETUNNELID, DUA_DUACOREID, DCT_TUNNELRANK, DCT_ROWSTATUS, CVC_CARRIERVESSELID, DCT_ADAPTERIP, DCT_SOURCENETMASK, DCT_DESTNETMASK, DCT_DNSSERVER, DNS_DNSFILTERID, DCT_NAT, DCT_MTU, DCT_FAILOVERTIMEOUT)
                      SELECT :Id, DUA_DUACOREID, :Rank, 0, :CarrierVesselId, :AdapterIp, :Source, :Destination, :DnsServer, :DnsFilterId, :Nat, :Mtu, :Timeout
                      FROM DV_DUACORECONFIG WHERE VES_VESSELID = :VesselId";

        var rows = await _dbConnection.ExecuteAsync(query, new
        {
            Id = id,
            Rank = rank,
            VesselId = vesselId,
            route.CarrierVesselId,
            route.AdapterIp,
            route.Source,
            route.Destination,
            route.DnsServer,
            route.DnsFilterId,
            route.Mtu,
            route.Timeout,
            Nat = route.Nat ? 1 : 0
        });

        // The sequence value has already been drawn even when this returns the failure tuple with
        // id 0.
        return rows == 1
            ? (id, ErrorResult.Success())
            : (0, ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not create external route"));
    }
}
