/*
 * For a given Carrier, returns the available replications, filtered mails and unconfirmed
 * downloads as one nullable tuple. Callers must check for null before deconstructing it.
 */
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

namespace IxdeTec.Transmission.Client.Services.Transmission.Download;

public interface IAvailableFileToDownloadRetriever
{
    Task<(IEnumerable<ReplicationFile> availableReplications, IEnumerable<MailFile> filteredAvailableMails, IEnumerable<UnconfirmedFile> unconfirmedDownloads)?> RetrieveAsync(
        Carrier carrier, CancellationToken cancellationToken);
}
