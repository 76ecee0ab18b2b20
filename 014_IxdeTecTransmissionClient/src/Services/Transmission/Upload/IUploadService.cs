using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload;

public interface IUploadService
{
    // The reason this instead of TransmissionUploadFileResult domain entity as return is due to the need of having access to the whole response message (HttpResponseMessage) in order to extract the Status behind the object.
    Task<UploadFileResult> UploadFileAsync(UploadFileRequest uploadFileRequest,
        CancellationToken cancellationToken, TimeSpan callDeadlineSeconds);
    
    /// <summary>
    /// Checks the uploaded file's checksum for the given upload id within the deadline.
    /// </summary>
    Task<bool> VerifyHashAsync(Guid uploadId, string checksum, TimeSpan callDeadlineSeconds);
}
