/*
 * Groups per-worker interval settings in seconds. Each is a nullable int, so an unset value stays
 * null rather than becoming zero.
 */
namespace IxdeTec.Transmission.Client.Configurations;

public class BackgroundWorkersOptions
{
    public int? ShipApiLiveConnectionWorkerIntervalSeconds { get; init; }
    public int? UploadAvailableFilesWorkerIntervalSeconds { get; init; }
    public int? DownloadAvailableFilesWorkerIntervalSeconds { get; init; }
    public int? QueuedTaskWorkerIntervalSeconds { get; init; }
    public int? TransmissionStatusWorkerIntervalSeconds { get; init; }
}
