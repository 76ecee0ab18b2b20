using IxdeTec.Transmission.Client.Services.Transmission.Progress;

namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

/// <summary>
/// Upload task, which is an alias for file ID, the content of file that want to be uploaded, and optional progress.
/// </summary>
public record UploadFileRequest(Guid UploadId, Stream Source, TransferProgressTracker.Transfer? Progress = null)
{
}
