/*
 * Summarises one gateway's speeds over a time window, giving current, average, minimum and maximum
 * for each direction along with the sample count.
 */
namespace IxdeTec.Ship.Application.Services.GatewaySpeed;

public record GatewaySpeedStatistics(long GatewayId, SpeedDirectionStatistics Download, SpeedDirectionStatistics Upload, DateTime WindowStart, DateTime WindowEnd, int SampleCount);
public record SpeedDirectionStatistics(long Current, long Average, long Minimum, long Maximum);
