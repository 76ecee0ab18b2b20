namespace IxdeTec.Client.Shared.Infrastructure;

/// <summary>
/// Addresses of the services a program talks to, bound from the "ServiceAddressOptions" section.
/// The client registrations name the entry they use.
/// </summary>
public class ServiceAddressOptions
{
    public string ShipApiGrpcAddress { get; set; }
    public string AccessClientGrpcAddress { get; set; }
    public string AccessClientAddress { get; set; }
    public string LinkClientAddress { get; set; }
    public string LinkTransferAddress { get; set; }
}
