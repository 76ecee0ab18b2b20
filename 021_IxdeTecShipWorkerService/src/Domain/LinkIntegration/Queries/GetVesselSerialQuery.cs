/*
 * Reads the vessel id and serial from DV_VESSEL and returns them as a VesselSerial, mapping the
 * columns through the VesselId and Serial aliases.
 */
using System.Data.Common;
using IxdeTec.Ship.Common.Mediation;
using IxdeTec.Ship.Worker.Service.Entities.LinkIntegration;
using Dapper;

namespace IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Queries;

/// <summary>
/// Query to fetch the vessel serial and vesselId from DV_VESSEL
/// </summary>
public record GetVesselSerialQuery : IRequest<VesselSerial>;

public class GetVesselSerialQueryHandler : IRequestHandler<GetVesselSerialQuery, VesselSerial>
{
    private readonly DbConnection _dbConnection;

    public GetVesselSerialQueryHandler(DbConnection _dbConnection)
    {
        this._dbConnection = _dbConnection;
    }

    public async Task<VesselSerial> Handle(GetVesselSerialQuery request, CancellationToken cancellationToken)
    {
        var cmd = new CommandDefinition(
            """
            SELECT dv.VES_VESSELID VesselId, dv.VES_SERIAL Serial
            FROM DV_VESSEL dv
            """, cancellationToken: cancellationToken);

        // With Dapper's QueryFirstAsync, an empty table throws instead of returning null. With
        // several rows the first one is used, and with no ORDER BY the database chooses which row
        // that is.
        return await _dbConnection.QueryFirstAsync<VesselSerial>(cmd)!;

    }
}
