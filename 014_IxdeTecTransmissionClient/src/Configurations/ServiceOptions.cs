/*
 * Holds the addresses of the ship API and the access client service.
 */
namespace IxdeTec.Transmission.Client.Configurations;


public class ServiceOptions
{
    public string IxdeTecShipApiAddress { get; init; }

    public string AccessClientAddress { get; init; }
}
