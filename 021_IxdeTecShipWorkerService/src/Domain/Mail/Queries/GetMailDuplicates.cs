/*
 * Pages through stored IMAP messages whose message id occurs more than once, up to 1000 groups per
 * call. The inner query joins each message to its file, groups by message id, file size and sent
 * time, and keeps groups with more than one row. The outer query numbers those groups by sent time
 * and returns the window after StartRow: StartRow 0 yields rows 1 to 1000, and StartRow 1000
 * yields rows 1001 to 2000.
 */
using Dapper;
using System.Data.Common;
using MediatR;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;

/// <summary>
/// StartRow is the count of rows to skip, not the first row number.
/// </summary>
public record GetMailDuplicates(long StartRow) : IRequest<IEnumerable<IxdeTec.Ship.Worker.Service.Entities.Mail.DuplicateMailDomain>>;

public class GetMailDuplicatesHandler(DbConnection dbConnection)
    : IRequestHandler<GetMailDuplicates, IEnumerable<IxdeTec.Ship.Worker.Service.Entities.Mail.DuplicateMailDomain>> 
{
    public async Task<IEnumerable<IxdeTec.Ship.Worker.Service.Entities.Mail.DuplicateMailDomain>> Handle(GetMailDuplicates request, CancellationToken cancellationToken)
    {
        // Because FIS_SIZE is a grouping key, TotalFileSize is copies times one size. For example,
        // three copies of 2048 bytes give DistinctMessage 3 and TotalFileSize 6144. Copies with
        // different sizes form separate groups.
        var sql = @"
            SELECT * FROM (
                SELECT 
                    t.*, 
                    ROW_NUMBER() OVER (ORDER BY t.IMM_SENT) as RowNumber
                FROM (
                    SELECT
                        di.IMM_MESSAGEID MessageId,
                        COUNT(*) as DistinctMessage,
                        sum(df.FIS_SIZE) TotalFileSize,
                        di.IMM_SENT
                    FROM DV_IMAPMESSAGE di 
                    JOIN DV_FILESTORAGE df ON di.FIS_FILESTORAGEID = df.FIS_FILESTORAGEID 
                    GROUP BY di.IMM_MESSAGEID, df.FIS_SIZE, di.IMM_SENT
                    HAVING COUNT(*) > 1 AND di.IMM_MESSAGEID IS NOT NULL
                    ORDER BY di.IMM_SENT
                ) t
            )
            WHERE RowNumber BETWEEN :StartRow + 1 AND :StartRow + 1000
            ";

        var result = await dbConnection.QueryAsync<IxdeTec.Ship.Worker.Service.Entities.Mail.DuplicateMailDomain>(sql, new
        {
            request.StartRow
        });
        return result;
    }
}
