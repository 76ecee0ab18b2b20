/*
 * Holds the capacity setting for a queue; when unset it stays 0.
 */
namespace IxdeTec.Transmission.Client.Configurations;


public class QueueOptions
{
    public int QueueCapacity { get; init; }
}
