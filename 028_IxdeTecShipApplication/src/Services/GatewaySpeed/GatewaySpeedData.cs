namespace IxdeTec.Ship.Application.Services.GatewaySpeed;

/// <summary>
/// DTO for gateway speed data
/// </summary>
/// <param name="GatewayId">Gateway identifier</param>
/// <param name="DownloadSpeedKbps">Download speed in kbps</param>
/// <param name="UploadSpeedKbps">Upload speed in kbps</param>
/// <param name="Timestamp">Timestamp of the measurement</param>
public record GatewaySpeedData(
    long GatewayId,
    long DownloadSpeedKbps,
    long UploadSpeedKbps,
    DateTime Timestamp
);
