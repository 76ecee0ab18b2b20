/*
 * Marks whether a file is bound for upload or comes from download.
 */
namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

public enum FileDestiny
{
    Upload,
    Download
}
