namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain.Enhance;

/// <summary>
/// The message should be represented in form of string.
/// </summary>
public record EmailMessage(string EmailContent)
{
}
