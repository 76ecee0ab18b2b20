/*
 * Collects the files the server offers for download, narrows the mails by carrier permissions and
 * priority, and records any file not yet stored as a download record. It then reports as
 * unconfirmed every stored record whose FileStorageId the server no longer lists. All work runs
 * inside one try, so any failure, cancellation included, is logged and turned into a null result
 * rather than thrown.
 */
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.Download;
using IxdeTec.Transmission.Client.DomainEntities.Mail;
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Services.MailSieve;
using IxdeTec.Transmission.Client.Services.ShipInternal.MailService;
using Microsoft.EntityFrameworkCore;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace IxdeTec.Transmission.Client.Services.Transmission.Download;

public class AvailableFileToDownloadRetriever : IAvailableFileToDownloadRetriever
{
    private readonly IDownloadService _downloadService;
    private readonly IMailService _mailService;
    private readonly ILogger<AvailableFileToDownloadRetriever> _logger;
    private readonly TransmissionClientContext _transmissionClientContext;

    public AvailableFileToDownloadRetriever(IDownloadService downloadService, IMailService mailService, ILogger<AvailableFileToDownloadRetriever> logger, TransmissionClientContext transmissionClientContext)
    {
        _downloadService = downloadService;
        _mailService = mailService;
        _logger = logger;
        _transmissionClientContext = transmissionClientContext;
    }

    /// <summary>
    /// Returns a null tuple instead of throwing, so callers must check HasValue. The replications
    /// are returned unfiltered, while mails pass through FilterMails and then Prioritize.
    /// </summary>
    public async Task<(IEnumerable<ReplicationFile> availableReplications, IEnumerable<MailFile> filteredAvailableMails, IEnumerable<UnconfirmedFile> unconfirmedDownloads)?> RetrieveAsync(Carrier carrier,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("[{ClassName}] Checking available mails.", nameof(AvailableFileToDownloadRetriever));
            (IEnumerable<ReplicationFile> availableReplications, IEnumerable<MailFile> availableMails) = await _downloadService.GetAvailableFilesAsync(cancellationToken);

            _logger.LogInformation("[{ClassName}] Got {AvailableReplicationsCount} new replications and {AvailableMailsCount} new mails", nameof(AvailableFileToDownloadRetriever),
                availableReplications.Count(), availableMails.Count());

            var carriers = await _mailService.GetPermissionCarrierAsync(cancellationToken);
            // Only these filtered mails are stored as records below, but the unfiltered list is
            // used for the unconfirmed check. A mail removed by the filter is therefore neither
            // added nor reported as unconfirmed.
            var filteredAvailableMails = MailSieve.MailSieve.Prioritize(MailSieve.MailSieve.FilterMails(availableMails, false, carrier, carriers));

            // Records are written before the unconfirmed query re-reads the table, so files added
            // in this call are already listed as available and never come back as unconfirmed.
            await AddAllAvailableMailsAndReplications(availableReplications, filteredAvailableMails);
            var unconfirmedDownloads = await GetUnconfirmedDownloads(availableReplications, availableMails);

            return (availableReplications, filteredAvailableMails, unconfirmedDownloads);
        }
        catch (Exception e)
        {
            _logger.LogError("[{ClassName}] Failed to get available mails, Error: {ExceptionMessage}", nameof(AvailableFileToDownloadRetriever), e.Message);
        }

        return null;
    }

    /// <summary>
    /// Stages one record per FileStorageId that is not already stored, then saves them all in a
    /// single SaveChangesAsync call. AddAsync only tracks the entity, so nothing is written if the
    /// method fails before the save.
    /// </summary>
    private async Task AddAllAvailableMailsAndReplications(IEnumerable<ReplicationFile> availableReplications, IEnumerable<MailFile> availableMails)
    {
        var downloadsInProgress = await _transmissionClientContext.FileToDownloadRecords.ToArrayAsync();

        // Except also removes duplicates, so a FileStorageId listed twice gets one record.
        var notAddedReplications = availableReplications.Select(x => x.FileStorageId).Except(downloadsInProgress.Select(x => x.FileStorageId));
        foreach (var notAddedReplication in notAddedReplications)
        {
            await _transmissionClientContext.FileToDownloadRecords.AddAsync(new FileToDownloadRecord
            {
                FileStorageId = notAddedReplication,
                Type = FileType.ReplicationData.ToString()
            });
        }

        var notAddedMails = availableMails.Select(x => x.FileStorageId).Except(downloadsInProgress.Select(x => x.FileStorageId));
        foreach (var notAddedMail in notAddedMails)
        {
            // If the same id appears on several mails, the recipients are taken from the first
            // one.
            var mail = availableMails.FirstOrDefault(x => x.FileStorageId == notAddedMail);
            // Recipients are stored as a comma-joined string, for example ids 3 and 7 become
            // "3,7", and are split back apart in GetUnconfirmedDownloads.
            var recipientIds = mail?.Recipients.Select(x => x.Id) ?? Array.Empty<ulong>();

            await _transmissionClientContext.FileToDownloadRecords.AddAsync(new FileToDownloadRecord
            {
                FileStorageId = notAddedMail,
                Type = FileType.Mail.ToString(),
                RecipientIds = string.Join(',', recipientIds)
            });
        }

        _ = await _transmissionClientContext.SaveChangesAsync();
    }

    /// <summary>
    /// Yields every stored record whose id is in neither available list. For example, with stored
    /// ids A, B and C, an available replication A and an available mail B, only C is returned.
    /// </summary>
    private async Task<IEnumerable<UnconfirmedFile>> GetUnconfirmedDownloads(IEnumerable<ReplicationFile> availableReplications, IEnumerable<MailFile> availableMails)
    {
        var filesToDownload = await _transmissionClientContext.FileToDownloadRecords.ToArrayAsync();

        var combinedIds = filesToDownload.Select(x => x.FileStorageId).Except(availableReplications.Select(x => x.FileStorageId)).Except(
            availableMails.Select(x => x.FileStorageId));

        // The projection is lazy: Split, ulong.Parse and Enum.Parse run only when the caller
        // enumerates the result, which is after RetrieveAsync has returned.
        return combinedIds.Select(x =>
        {
            // First cannot miss here because every id in combinedIds came from filesToDownload.
            var file = filesToDownload.First(y => y.FileStorageId == x);
            return new UnconfirmedFile
            {
                FileStorageId = x,
                RecipientIds = file.RecipientIds?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => ulong.Parse(s)),
                Type = Enum.Parse<FileType>(file.Type),
                CreatedAt = file.CreatedAt
            };
        });
    }
}
