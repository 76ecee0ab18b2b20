/*
 * Builds backup history for the most recent days. The handler selects report rows from the last
 * NumBackups distinct calendar days, then groups them in memory by day and folder into summary
 * DTOs that still hold their individual rows.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Imap;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Queries;

public class GetImapBackupHistoryQuery : IRequest<IEnumerable<ImapBackupDto>>
{
    public int NumBackups { get; set; }
}

public class GetImapBackupHistoryHandler : BaseHandler, IRequestHandler<GetImapBackupHistoryQuery, IEnumerable<ImapBackupDto>>
{
    public GetImapBackupHistoryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<IEnumerable<ImapBackupDto>> Handle(GetImapBackupHistoryQuery query, CancellationToken cancellationToken)
    {
        // The inner query lists distinct truncated days newest first, and ROWNUM keeps the top
        // NumBackups of them; Dapper binds that value from the query object's property. For
        // example, 3 keeps every row from the three latest days, and 0 keeps none.
        var sql = @"SELECT ds.SPR_STARTPACKREPORTID Id,
                               ds.SPR_TIME Time,
                               ds.SPR_SIZE ""Size"",
                               ds.SPR_TYPE Type,
                               ds.SPR_STATUS Status,
                               ds.SPR_FOLDER Folder
                        FROM DV_STARTPACKREPORT ds
                        WHERE TRUNC(ds.SPR_TIME) IN (SELECT *
                                                     FROM(SELECT DISTINCT TRUNC(SPR_TIME)
                                                          FROM DV_STARTPACKREPORT
                                                          ORDER BY TRUNC(SPR_TIME) DESC)
                                                     WHERE ROWNUM <= :NumBackups)";
        return (await _dbConnection.QueryAsync<ImapBackupItemDto>(sql , query))
            .GroupBy(row => new
            {
                row.Time.Date,
                row.Folder
            })
            .Select(group => new ImapBackupDto
            {
                Time = group.Max(x => x.Time),
                Size = group.Sum(x => x.Size),
                Folder = group.Key.Folder,
                Status = group.Any(x => x.Status != BackupStatus.Success)
                    ? BackupStatus.Failure
                    : BackupStatus.Success,
                Backups = group.AsEnumerable()
            });
    }
}
