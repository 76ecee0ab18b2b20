/*
 * Declares a per-gateway speed tracker: callers push readings through UpdateSpeed, then read
 * current, peak, aggregate or statistics by gateway id, and prune old data by retention period.
 */
namespace IxdeTec.Ship.Application.Services.GatewaySpeed;

public interface IGatewaySpeedTracker
{
    void UpdateSpeed(GatewaySpeedData speedData);
    GatewaySpeedData GetCurrentSpeed(long gatewayId);
    PeakGatewaySpeedData GetPeakSpeed(long gatewayId);
    IReadOnlyDictionary<long, GatewaySpeedData> GetAllCurrentSpeeds();
    GatewaySpeedData GetAggregateSpeed();
    void CleanupOldData(TimeSpan retentionPeriod);
    GatewaySpeedStatistics GetStatistics(long gatewayId);

    IReadOnlyDictionary<long, PeakGatewaySpeedData> GetAllPeakSpeeds();

    /// <summary>
    /// Takes the same dictionary shape that GetAllPeakSpeeds returns.
    /// </summary>
    void LoadPeakSpeeds(IReadOnlyDictionary<long, PeakGatewaySpeedData> peakSpeeds);
}
