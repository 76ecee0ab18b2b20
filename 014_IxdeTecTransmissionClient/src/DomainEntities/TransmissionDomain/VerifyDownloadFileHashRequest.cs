namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

/// <summary>
/// Used to verify file after you download it. 
/// </summary>
public record VerifyDownloadFileHashRequest(TransmissionFile File)
{
    
}
