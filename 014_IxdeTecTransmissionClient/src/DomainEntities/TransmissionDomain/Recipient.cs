namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

/// <summary>
/// Recipient for a mail with a particular carrier
/// The same recipient can be with different carriers
/// </summary>
public record Recipient
{
    /// <summary>
    /// Id and CarrierLevel identify this recipient per carrier, so one address can appear several
    /// times.
    /// </summary>
    public ulong Id { get; init; }
    public int? CarrierLevel { get; init; }
    /// <summary>
    /// Recipient email address
    /// </summary>
    public string Address { get; init; }
    /// <summary>
    /// The account ID to which this recipient belongs to
    /// </summary>
    public ulong AccountId { get; init; }
}
