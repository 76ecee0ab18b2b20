/*
 * Lists the ship's modems as ModemDto rows; a parameterless request is answered by a single Dapper
 * query on the injected connection.
 */
using IxdeTec.Ship.Application.Dtos.Carrier;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

public class ListModemsQuery : IRequest<IEnumerable<ModemDto>>
{
}

/// <summary>The ship's modems with their modem type and the carrier that type belongs to.</summary>
public class ListModemsQueryHandler : BaseHandler, IRequestHandler<ListModemsQuery, IEnumerable<ModemDto>>
{
    public ListModemsQueryHandler(DbConnection dbConnection) : base(dbConnection)
    { }

    public Task<IEnumerable<ModemDto>> Handle(ListModemsQuery query, CancellationToken cancellationToken)
    {
        // The inner JOIN drops any modem whose MCF_MODEMID has no DV_MODEMCONFIG row, and the
        // carrier id comes from the modem type, not the modem itself; a null port or timeout reads
        // as 0.
        var sql = @"SELECT mdv.MDV_MODEMVESSELID Id,
                           mcf.CAT_CARRIERID CarrierId,
                           mcf.MCF_MODEMTYPE ModemType,
                           mdv.MDV_IPHOSTNAME IpHost,
                           NVL(mdv.MDV_IPPORT, 0) IpPort,
                           NVL(mdv.MDV_COMMANDTIMEOUT, 0) Timeout
                    FROM DV_MODEMVESSEL mdv
                    JOIN DV_MODEMCONFIG mcf ON mcf.MCF_MODEMID = mdv.MCF_MODEMID
                    ORDER BY mdv.MDV_MODEMVESSELID";
        return _dbConnection.QueryAsync<ModemDto>(sql);
    }
}
