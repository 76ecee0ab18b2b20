/*
 * Mail store statistics for one vessel: a per-user breakdown plus store-wide totals that use the
 * same size-in-MB, folder and message counts.
 */
namespace IxdeTec.Ship.Worker.Service.Entities.Mail;

public class MailStoreStatistics
{
  public long VesselId { get; set; }

  /// <summary>
  /// Null until assigned, since nothing here initializes it.
  /// </summary>
  public IEnumerable<PerUserStatistics> PerUserStatistics { get; set; }
  public TotalMailStoreStatistics TotalMailStoreStatistics { get; set; }
}

public class PerUserStatistics
{
  public long UserId { get; set; }
  public int MsgSizeMB { get; set; }
  public int FolderCount { get; set; }
  public int MsgCount { get; set; }
}

public class TotalMailStoreStatistics
{
  public int MsgSizeMB { get; set; }
  public int FolderCount { get; set; }
  public int MsgCount { get; set; }
}
