/*
 * Declares a read-only lookup of peak speed data for one gateway id.
 */
namespace IxdeTec.Ship.Application.Services.GatewaySpeed;

public interface IGatewayPeakSpeedCache
{
    PeakGatewaySpeedData GetPeakSpeed(long gatewayId);
}
