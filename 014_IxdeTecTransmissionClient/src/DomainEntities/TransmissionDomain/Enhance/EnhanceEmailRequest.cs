namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain.Enhance;

/// <summary>
/// Used to enhance internet email transferring.
/// </summary>
public record EnhanceEmailRequest(EmailMessage Email)
{
    
}
