/*
 * Builds mail store usage figures per user and as totals for the vessel. It reads a vessel id from
 * DV_VESSEL and fails if that comes back as 0. It then aggregates message size, folder count and
 * folder-placement count per user through the message, file, folder and user joins. Totals are
 * summed in memory from the per-user rows.
 */
using Dapper;
using System.Data.Common;
using MediatR;
using Microsoft.Extensions.Logging;
using IxdeTec.Ship.Worker.Service.Entities.Mail;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;

public record GetMailStoreStatistics() : IRequest<MailStoreStatistics>;

public class GetMailStoreStatisticsHandler(
    DbConnection dbConnection,
    ILogger<GetMailStoreStatistics> logger)
    : IRequestHandler<GetMailStoreStatistics, MailStoreStatistics> 
{
    public async Task<MailStoreStatistics> Handle(GetMailStoreStatistics request, CancellationToken cancellationToken)
    {
        // First get the vessel ID
        var vesselSql = "SELECT dv.VES_VESSELID FROM DV_VESSEL dv";
        // No ORDER BY is used, so with several vessel rows the first one returned wins. An empty
        // table gives the default 0, which triggers the exception below.
        var vesselId = await dbConnection.QueryFirstOrDefaultAsync<long>(vesselSql);
        
        if (vesselId == 0)
        {
            throw new Exception("Failed to retrieve vessel ID.");
        }

        // Now get user statistics
        var sql = @"
            SELECT dv.USR_USERID UserId,
                TRUNC(SUM(df.FIS_SIZE)/1024/1024, 0) AS MsgSizeMB,
                COUNT(DISTINCT di3.IMF_IMAPFOLDERID) AS FolderCount,
                COUNT(di2.MIF_IMAPMSGINFOLDERID) AS MsgCount 
            FROM DV_IMAPMESSAGE  di
            JOIN DV_FILESTORAGE df ON di.FIS_FILESTORAGEID = df.FIS_FILESTORAGEID
            JOIN DV_IMAPMSGINFOLDER di2 ON di.IMM_IMAPMESSAGEID = di2.IMM_IMAPMESSAGEID
            JOIN DV_IMAPFOLDER di3 ON di2.IMF_IMAPFOLDERID = di3.IMF_IMAPFOLDERID
            JOIN DV_USER dv ON di3.USR_USERID = dv.USR_USERID
            WHERE NVL(dv.VES_VESSELID, :VesselId) = :VesselId
            GROUP BY dv.USR_USERID
            ";

        var perUserStatistics = await dbConnection.QueryAsync<IxdeTec.Ship.Worker.Service.Entities.Mail.PerUserStatistics>(sql, new
        {
            VesselId = vesselId
        }) ?? throw new Exception("Failed to retrieve user statistics.");

        // Calculate totals
        var totalStatistics = new Entities.Mail.TotalMailStoreStatistics
        {
            MsgSizeMB = perUserStatistics.Sum(x => x.MsgSizeMB),
            FolderCount = perUserStatistics.Sum(x => x.FolderCount),
            MsgCount = perUserStatistics.Sum(x => x.MsgCount)
        };

        logger.LogInformation("Retrieved mail store statistics");

        var result = new MailStoreStatistics
        {
            VesselId = vesselId,
            PerUserStatistics = perUserStatistics,
            TotalMailStoreStatistics = totalStatistics
        };

        return result;
    }
}
