/*
 * Declares two empty MediatR requests and handles the ship-name request by reading VES_NAME from
 * DV_VESSEL with Dapper.
 */
using IxdeTec.Ship.Application.Dtos.Ship;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Ship.Queries;

public class GetShipInfoQuery : IRequest<ShipDto>
{
}

public class GetShipNameQuery: IRequest<string>
{
}

public class GetShipNameHandler(DbConnection dbConnection) : BaseHandler(dbConnection),
    IRequestHandler<GetShipNameQuery, string>
{
    public Task<string> Handle(GetShipNameQuery query, CancellationToken cancellationToken)
    {
        // There is no WHERE clause, so the first row returned supplies the name, and null comes
        // back when the table is empty.
        string sqlCommand = @"SELECT VES_NAME FROM DV_VESSEL";

        return _dbConnection.QueryFirstOrDefaultAsync<string>(sqlCommand);
    }
}
