/*
 * Builds the IUploadStatusHandler for a given FileToUpload record; callers then invoke HandleAsync
 * on it.
 */
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Services.Transmission.Upload.Handlers;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload;

public interface IUploadStatusHandlerFactory
{
    IUploadStatusHandler Create(FileToUpload fileToUploadRecord);
}
