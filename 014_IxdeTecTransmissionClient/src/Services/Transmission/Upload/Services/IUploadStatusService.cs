/*
 * Confirms a successful upload of a FileToUpload asynchronously, with cancellation support.
 */
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload.Services;

public interface IUploadStatusService
{
    Task ConfirmSuccessfulUpload(FileToUpload fileToUpload, CancellationToken cancellationToken);
}
