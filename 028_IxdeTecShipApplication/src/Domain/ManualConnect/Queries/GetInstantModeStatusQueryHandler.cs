/*
 * Maps the same vessel flag that UsesNewTransmissionProtocolQuery reads into
 * InstantModeStatusDto.TurnedOn. The first row returned is used, and an empty DV_VESSEL table
 * gives the type's default value.
 */
using MediatR;
using IxdeTec.Ship.Application.Dtos.ManualConnect;
using Dapper;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.ManualConnect.Queries;

public class GetInstantModeStatusQueryHandler(DbConnection dbConnection) 
    : BaseHandler(dbConnection), IRequestHandler<GetInstantModeStatusQuery, InstantModeStatusDto>
{
    public async Task<InstantModeStatusDto> Handle(GetInstantModeStatusQuery query, CancellationToken cancellationToken)
    {
        const string baseQuery = """
            SELECT ves.VES_USETRANSMISSIONPROTOCOL TurnedOn FROM dV_VESSEL ves
        """;

        return await _dbConnection.QueryFirstOrDefaultAsync<InstantModeStatusDto>(baseQuery);
    }
}
