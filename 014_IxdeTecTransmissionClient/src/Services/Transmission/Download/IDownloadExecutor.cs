using LanvoTec;

namespace IxdeTec.Transmission.Client.Services.Transmission.Download;

/// <summary>
/// A null result means no counts were produced.
/// </summary>
public interface IDownloadExecutor
{
    /// <returns>(Number of downloaded replication files, number of downloaded mail files)</returns>
    Task<(int MailsFetched, int SettingsFetched)?> ExecuteAsync(CancellationToken cancellationToken);
}
