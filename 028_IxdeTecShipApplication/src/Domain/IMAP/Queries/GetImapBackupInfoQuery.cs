/*
 * Returns the time and size of the newest report row that has type 1 and a positive size, picked
 * as the one with the highest id; the result is null when no row matches.
 */
using IxdeTec.Ship.Application.Dtos.Imap;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Imap.Queries
{
    public class GetImapBackupInfoQuery : IRequest<ImapDto>
    {
    }

    public class GetImapBackupInfoHandler : BaseHandler, IRequestHandler<GetImapBackupInfoQuery, ImapDto>
    {
        public GetImapBackupInfoHandler(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public Task<ImapDto> Handle(GetImapBackupInfoQuery query, CancellationToken cancellationToken)
        {
            var sql = @"select spr_time LastBackup, spr_size BackupSize from dv_startpackreport
                        where SPR_STARTPACKREPORTID = (select max(SPR_STARTPACKREPORTID) from dv_startpackreport where spr_type = 1 AND SPR_SIZE > 0)";
            // "Newest" is decided by id, not by spr_time, so the row with the largest id wins even
            // if another row has a later time.
            return _dbConnection.QueryFirstOrDefaultAsync<ImapDto>(sql);
        }
    }
}
