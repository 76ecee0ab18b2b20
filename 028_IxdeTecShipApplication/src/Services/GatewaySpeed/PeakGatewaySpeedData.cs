/*
 * Holds the peak download and upload speeds for one gateway, each with its own timestamp.
 */
namespace IxdeTec.Ship.Application.Services.GatewaySpeed;

public record PeakGatewaySpeedData(long GatewayId, long PeakDownloadSpeedKbps, long PeakUploadSpeedKbps, DateTime UploadTimestamp, DateTime DownloadTimestamp);
