/*
 * Reads the start-pack backup schedule (enabled flag, interval, day, hour, minute) through MediatR
 * by running one SQL query over the handler's inherited connection and mapping each column to the
 * DTO by its alias.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Imap;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Queries;

public class GetImapBackupConfigurationQuery : IRequest<ImapBackupConfigurationDto>;

public class GetImapBackupConfigurationHandler : BaseHandler, IRequestHandler<GetImapBackupConfigurationQuery, ImapBackupConfigurationDto>
{
    public GetImapBackupConfigurationHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<ImapBackupConfigurationDto> Handle(GetImapBackupConfigurationQuery query, CancellationToken cancellationToken)
    {
        var sql = @"SELECT ds.SPB_STARTPACKBACKUPID Id,
                               ds.SPB_ENABLED Enabled,
                               ds.SPB_INTERVAL Interval,
                               ds.SPB_DAY Day,
                               ds.SPB_HOUR Hour,
                               ds.SPB_MINUTE Minute
                        FROM DV_STARTPACKBACKUP ds";
        // The query has no WHERE clause, so only the first row returned is used; Dapper yields
        // null instead of throwing when the table is empty.
        return _dbConnection.QueryFirstOrDefaultAsync<ImapBackupConfigurationDto>(sql);
    }
}
