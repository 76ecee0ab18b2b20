/*
 * Upserts one statistics row per mail user per UTC day in DV_MAILUSERSTATISTICS. For each user the
 * handler looks for a row created on the current day and then either updates its counts or inserts
 * a new row with a generated id. It returns whether any row changed.
 */
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using IxdeTec.Ship.Worker.Service.Entities.LinkIntegration;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;

using System.Data.Common;
using System.Text;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

public record UpsertMailStoreUserStatisticsCommand(IEnumerable<PerUserStatistics> MailStoreUserStatistics, long VesselId) : IRequest<bool>;

public class UpsertMailStoreUserStatisticsCommandHandler : IRequestHandler<UpsertMailStoreUserStatisticsCommand, bool>   {

    private readonly DbConnection _dbConnection;

    private readonly ILogger<UpsertMailStoreUserStatisticsCommand> _logger;



    public UpsertMailStoreUserStatisticsCommandHandler(DbConnection dbConnection, ILogger<UpsertMailStoreUserStatisticsCommand> logger) {

        _dbConnection = dbConnection;
        _logger = logger;

    }

    public async Task<bool> Handle(UpsertMailStoreUserStatisticsCommand request, CancellationToken cancellationToken)   {

        int rowsAffected = 0;

        // upsert each user
        foreach(var userStats in request.MailStoreUserStatistics)  {

            // TRUNC compares only the calendar day of the creation time with the current UTC time,
            // so a user gets at most one row per day via this path. This lookup matches on user
            // and day only, not on vessel.
            const string selectSql = @"
            SELECT * FROM DV_MAILUSERSTATISTICS WHERE USR_USERID = :UserId AND TRUNC(MUS_CREATED_AT) = TRUNC(:CurrentTime)";

            var statsExist = await _dbConnection.QueryFirstOrDefaultAsync<PerUserStatistics>(selectSql, new {
                    UserId = userStats.UserId,
                    CurrentTime = DateTime.UtcNow,
                });


            // Each user is handled with separate statements, so rows written for earlier users
            // stay written if a later one fails.
            if (statsExist != null) {

                // update 
                rowsAffected += await UpdateUserMailStats(userStats, request.VesselId);
                _logger.LogInformation("Updated mail user statistics for user {UserId}", userStats.UserId);

            }
            else {
                // insert
                rowsAffected += await InsertUserMailStats(userStats, request.VesselId);
                _logger.LogInformation("Inserted mail user statistics for user {UserId}", userStats.UserId);

            }


        }

        // An empty statistics collection, or statements that changed nothing, give false.
        return rowsAffected > 0;

    }


    private async Task<int> InsertUserMailStats(PerUserStatistics userStats, long vesselId) {

        const string insertSql = @"
            INSERT INTO DV_MAILUSERSTATISTICS
            (MUS_USERSTATID, USR_USERID, MUS_MSGSIZEMB, MUS_FOLDERCOUNT, MUS_MSGCOUNT, VES_VESSELID, MUS_CREATED_AT, MUS_LASTUPDATED_AT)
            VALUES(:MusUserStatId, :UserId, :MsgSizeMB, :FolderCount, :MsgCount, :VesselId, :CreateDate, :UpdtDate)
            ";
            var now = DateTime.UtcNow;
            // The id concatenates the last two year digits, the three-digit day of year, the
            // vessel id padded to six digits and the user id padded to seven. For example, day 5,
            // vessel 42 and user 123 give the two year digits followed by 005, 000042 and 0000123.
            // Padding does not truncate, so larger ids make a longer string.
            var musUserStatId = new StringBuilder()
                .Append(now.Year.ToString().Substring(2))
                .Append(now.DayOfYear.ToString("D3"))
                .Append(vesselId.ToString("D6"))     // left-pad with zeros to 6 digits
                .Append(userStats.UserId.ToString("D7"))   // left-pad to 7 digits
                .ToString();
                

            return await _dbConnection.ExecuteAsync(insertSql, new {
                MusUserStatId = musUserStatId,
                UserId = userStats.UserId,
                MsgSizeMB = userStats.MsgSizeMB,
                FolderCount = userStats.FolderCount,
                MsgCount = userStats.MsgCount,
                VesselId = vesselId,
                CreateDate = DateTime.UtcNow, 
                UpdtDate = DateTime.UtcNow
            });


    }
    /// <summary>
    /// The row is matched by vessel, user and current UTC day. Only the three counts and the
    /// last-updated time are overwritten, and the creation time stays as it was.
    /// </summary>
    private async Task<int> UpdateUserMailStats(PerUserStatistics userStats, long VesselId) {

        const string updateSql = @"
            UPDATE DV_MAILUSERSTATISTICS
            SET
                MUS_MSGSIZEMB = :MsgSizeMB,
                MUS_FOLDERCOUNT = :FolderCount,
                MUS_MSGCOUNT = :MsgCount,
                MUS_LASTUPDATED_AT = :UpdtDate
            WHERE
                VES_VESSELID = :VesselId AND USR_USERID = :UserId AND TRUNC(MUS_CREATED_AT) = TRUNC(:CurrentTime)
            ";
                       
            // The returned count of affected rows is added to the handler's total, which decides
            // its boolean result.
            return await _dbConnection.ExecuteAsync(updateSql, new {
                MsgSizeMB = userStats.MsgSizeMB,
                FolderCount = userStats.FolderCount,
                MsgCount = userStats.MsgCount,
                UpdtDate = DateTime.UtcNow, 
                VesselId = VesselId,
                UserId = userStats.UserId,
                CurrentTime = DateTime.UtcNow,
            });




    }


}
