/*
 * Download contract: list the available replication and mail files, download one file per request,
 * and verify a downloaded file's hash, with a bool reporting the result.
 */
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

namespace IxdeTec.Transmission.Client.Services.Transmission.Download;

public interface IDownloadService
{
    Task<(IEnumerable<ReplicationFile> Replications, IEnumerable<MailFile> Mails)> GetAvailableFilesAsync(CancellationToken cancellationToken);
    Task DownloadFileAsync(DownloadFileRequest request, CancellationToken cancellationToken);
    Task<bool> VerifyHash(VerifyDownloadFileHashRequest verifyDownloadFileHashRequest,
        CancellationToken cancellationToken);
}
