/*
 * Reads the VES_USETRANSMISSIONPROTOCOL flag of a DV_VESSEL row as a bool. An empty table gives
 * false. The handler keeps its own connection field instead of deriving from BaseHandler.
 */
using MediatR;
using Dapper;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.TransmissionProtocol.Queries;

public record UsesNewTransmissionProtocolQuery : IRequest<bool>;

public class UsesNewTransmissionProtocolHandler(DbConnection dbConnection) 
    : IRequestHandler<UsesNewTransmissionProtocolQuery, bool>
{
    private readonly DbConnection _dbConnection = dbConnection;

    public Task<bool> Handle(UsesNewTransmissionProtocolQuery request, CancellationToken cancellationToken)
    {
        const string query = """
            SELECT ves.VES_USETRANSMISSIONPROTOCOL UsesNewProtocol FROM DV_VESSEL ves
            """;

        // There is no WHERE or ORDER BY, so with several vessel rows the result is whichever row
        // the database returns first.
        return _dbConnection.QueryFirstOrDefaultAsync<bool>(query);
    }
}
