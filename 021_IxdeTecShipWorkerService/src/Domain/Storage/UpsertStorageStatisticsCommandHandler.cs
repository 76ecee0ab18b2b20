/*
 * Keeps at most one storage-statistics write per UTC day. If a row created today exists, Handle
 * updates the vessel's row for today; otherwise it inserts a new row whose key is built from the
 * date and the vessel id. Both paths store the IMAP totals from TotalMailStoreStatistics and the
 * folder sizes from FolderStorageSize. Handle reports true only when the chosen statement affected
 * at least one row.
 */
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using IxdeTec.Ship.Worker.Service.Entities.Storage;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Text;

namespace IxdeTec.Ship.Worker.Service.Domain.Storage;

public class UpsertStorageStatisticsCommandHandler : IRequestHandler<UpsertStorageStatisticsCommand, bool>
{
  private readonly DbConnection _dbConnection;
  private readonly ILogger<UpsertStorageStatisticsCommand> _logger;

  public UpsertStorageStatisticsCommandHandler(
    DbConnection dbConnection,
    ILogger<UpsertStorageStatisticsCommand> logger)
  {
    _dbConnection = dbConnection;
    _logger = logger;
  }

  public async Task<bool> Handle(UpsertStorageStatisticsCommand request, CancellationToken cancellationToken)
  {
    var numEffectedRows = 0;

    // TRUNC drops the time part, so this matches any row created on today's UTC date, whatever its
    // vessel. The mapped row is used only for its null check.
    var statId = await _dbConnection.QueryFirstOrDefaultAsync<TotalMailStoreStatistics>
      ($"SELECT * FROM DV_STORAGESTATISTICS WHERE TRUNC(STO_CREATED_AT) = TRUNC(:CurrentTime)",
      new { CurrentTime = DateTime.UtcNow });

    if (statId is not null)
    {
      numEffectedRows = await UpdateMailStats(request.VesselId, request.TotalMailStoreStatistics, request.FolderStorageSize);
      _logger.LogInformation("Updated total mail store statistics");
    }
    else
    {
      numEffectedRows = await InsertMailStats(request.VesselId, request.TotalMailStoreStatistics, request.FolderStorageSize);
      _logger.LogInformation("Inserted total mail store statistics");
    }

    // If the statement changed no rows, for example an update that found no matching row, the
    // result is false.
    return numEffectedRows > 0;
  }

  private async Task<int> InsertMailStats(long vesselId, TotalMailStoreStatistics mailStats, FolderStorageSize folderStorageSize)
  {
    var query = @"
            INSERT INTO DV_STORAGESTATISTICS
            (STO_STORAGESTATID, STO_IMAPMSGSIZEMB, STO_IMAPFOLDERCOUNT, STO_IMAPMSGCOUNT, STO_CREATED_AT, STO_LASTUPDATED_AT, STO_ORACLEFOLDERSIZEMB, STO_CSFOLDERSIZEMB, STO_MAILSTOREFOLDERSIZEMB, VES_VESSELID)
            VALUES(:MstStatId, :MsgSizeMB, :FolderCount, :MsgCount, :CreateDate, :UpdtDate, :OracleFolderSizeMB, :CsFolderSizeMB, :MailStoreFolderSizeMb ,:VesselId)
            ";

    DateTime utcNow = DateTime.UtcNow;
    int year = utcNow.Year;
    int dayOfYear = utcNow.DayOfYear;
    // The key is the year, then the day of year padded to three digits, then the vessel id padded
    // to six digits. For year Y, day 33 and vessel 42, that gives Y + "033" + "000042". Ids longer
    // than six digits are kept whole, not truncated.
    var mailStatId = new StringBuilder()
      .Append(year)
      .Append(dayOfYear.ToString("D3"))
      .Append(vesselId.ToString("D6"))
      .ToString();

    // CreateDate and UpdtDate read the clock separately from utcNow, which the key uses.
    var numEffectedRows = await _dbConnection.ExecuteAsync(query, new
    {
      MstStatId = mailStatId,
      mailStats.MsgSizeMB,
      mailStats.FolderCount,
      mailStats.MsgCount,
      CreateDate = DateTime.UtcNow,
      UpdtDate = DateTime.UtcNow,
      folderStorageSize.OracleFolderSizeMb,
      folderStorageSize.CsFolderSizeMb,
      folderStorageSize.MailStoreFolderSizeMb,
      VesselId = vesselId
    });

    return numEffectedRows;
  }

  /// <summary>
  /// Matches the vessel's row by today's UTC date. The key and STO_CREATED_AT stay unchanged; only
  /// the counts, sizes and last-update time are replaced.
  /// </summary>
  private async Task<int> UpdateMailStats(long vesselId, TotalMailStoreStatistics mailStats, FolderStorageSize folderStorageSize)
  {
    var query = @"
            UPDATE DV_STORAGESTATISTICS
            SET
                STO_IMAPMSGSIZEMB = :MsgSizeMB,
                STO_IMAPFOLDERCOUNT = :FolderCount,
                STO_IMAPMSGCOUNT = :MsgCount,
                STO_LASTUPDATED_AT = :UpdtDate,
                STO_ORACLEFOLDERSIZEMB = :OracleFolderSizeMB,
                STO_CSFOLDERSIZEMB = :CsFolderSizeMB,
                STO_MAILSTOREFOLDERSIZEMB = :MailStoreFolderSizeMb
            WHERE
                VES_VESSELID = :VesselId AND TRUNC(STO_CREATED_AT) = TRUNC(:CurrentTime)
            ";

    var numEffectedRows = await _dbConnection.ExecuteAsync(query, new
    {
      mailStats.MsgSizeMB,
      mailStats.FolderCount,
      mailStats.MsgCount,
      UpdtDate = DateTime.UtcNow,
      folderStorageSize.OracleFolderSizeMb,
      folderStorageSize.CsFolderSizeMb,
      folderStorageSize.MailStoreFolderSizeMb,
      VesselId = vesselId,
      CurrentTime = DateTime.UtcNow,
    });

    return numEffectedRows;
  }
}
