namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

/// <summary>
/// The result of uploading that which is triggered by <see cref="UploadFileRequest"/>.
/// It indicated whether you succeeded to upload a specified file.
/// </summary>
public record UploadFileResult(bool Succeeded)
{
    /// <summary>
    /// Records compare by value, so every success result equals every other; only the flag carries
    /// meaning.
    /// </summary>
    public static UploadFileResult Success() => new (true);
    public static UploadFileResult Failure() => new (false);
}
