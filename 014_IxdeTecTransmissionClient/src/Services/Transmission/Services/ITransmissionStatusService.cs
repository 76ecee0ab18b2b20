/*
 * Reports transmission lifecycle events: upload and download start and completion, and a
 * connection being established or closed. Each method's token defaults to CancellationToken.None,
 * so callers may omit it.
 */
namespace IxdeTec.Transmission.Client.Services.Transmission.Services;

public interface ITransmissionStatusService
{
    Task UploadTransmissionStarted(CancellationToken cancellationToken = default);
    Task UploadTransmissionCompleted(CancellationToken cancellationToken = default);
    Task DownloadTransmissionStarted(CancellationToken cancellationToken = default);
    Task DownloadTransmissionCompleted(CancellationToken cancellationToken = default);
    Task ConnectionEstablished(CancellationToken cancellationToken = default);
    Task ConnectionClosed(CancellationToken cancellationToken = default);
}
