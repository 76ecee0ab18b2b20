/*
 * Holds the name of the algorithm to use for compressing outgoing requests.
 */
namespace IxdeTec.Transmission.Client.Configurations;


public class ClientCompressionOptions
{
    public string RequestCompressionAlgorithm { get; init; }
}
