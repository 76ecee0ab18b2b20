/*
 * Answers the empty GetImapOutlookModeQuery with the IMAP Outlook mode flag read from the vessel
 * table.
 */
using System.Data.Common;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.FeatureFlag;

public record GetImapOutlookModeQuery : IRequest<bool>
{
}

public class GetImapOutlookModeService : AutoRegisterService<GetImapOutlookModeQuery, bool>
{
    private readonly DbConnection _dbConnection;

    public GetImapOutlookModeService(DbConnection _dbConnection, ILogger<GetImapOutlookModeService> _logger)
        : base(_logger)
    {
        this._dbConnection = _dbConnection;
    }

    protected override async Task<bool> InternalHandle(GetImapOutlookModeQuery request, CancellationToken cancellationToken)
    {
        // The query has no filter or order, so it takes whichever row comes first; an empty
        // DV_VESSEL gives false, the default of bool.
        return await _dbConnection.QueryFirstOrDefaultAsync<bool>(@"SELECT VES_IMAPOUTLOOKMODE
FROM DV_VESSEL");
    }
}
