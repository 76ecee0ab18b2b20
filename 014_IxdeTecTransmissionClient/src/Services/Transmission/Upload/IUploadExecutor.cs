/*
 * Carries out the upload of one FileToUpload record asynchronously, with cancellation.
 */
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload;

public interface IUploadExecutor
{
    Task ExecuteAsync(FileToUpload fileToUploadRecord, CancellationToken cancellationToken);
}
