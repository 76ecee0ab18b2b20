/*
 * Pairs a file with a carrier id for download; Progress defaults to null, so callers may omit
 * tracking.
 */
using IxdeTec.Transmission.Client.Services.Transmission.Progress;

namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

public record DownloadFileRequest (
    TransmissionFile File,
    ulong CarrierId,
    TransferProgressTracker.Transfer Progress = null
);
