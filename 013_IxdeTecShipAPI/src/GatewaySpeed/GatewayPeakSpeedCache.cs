using System.Collections.Concurrent;
using IxdeTec.Ship.Application.Services.GatewaySpeed;

namespace IxdeTec.Ship.API.GatewaySpeed;

/// <summary>
/// Cache wrapper for gateway peak speed with 5-minute TTL.
/// Queries IGatewaySpeedTracker and caches results.
/// </summary>
public class GatewayPeakSpeedCache : IGatewayPeakSpeedCache
{
    private readonly IGatewaySpeedTracker _gatewaySpeedTracker;
    private readonly TimeSpan _ttl;
    private readonly ConcurrentDictionary<long, (PeakGatewaySpeedData peakSpeed, DateTime expiryTime)> _cache;

    public GatewayPeakSpeedCache(IGatewaySpeedTracker gatewaySpeedTracker)
    {
        _gatewaySpeedTracker = gatewaySpeedTracker;
        _ttl = TimeSpan.FromMinutes(5);
        _cache = new ConcurrentDictionary<long, (PeakGatewaySpeedData, DateTime)>();
    }

    /// <summary>
    /// Gets the peak speed for a gateway, using cache if available and not expired.
    /// </summary>
    public PeakGatewaySpeedData? GetPeakSpeed(long gatewayId)
    {
        // An entry is served until its expiry time inclusive; after that the tracker is queried
        // again.
        if (_cache.TryGetValue(gatewayId, out var cached))
        {
            if (cached.expiryTime >= DateTime.UtcNow)
            {
                return cached.peakSpeed;
            }
        }
        
        // A missing or expired entry always hits the tracker; concurrent misses for one gateway
        // may each query it, and the last write wins.
        return GetFromTrackerAndUpdateCache(gatewayId);
    }

    private PeakGatewaySpeedData? GetFromTrackerAndUpdateCache(long gatewayId)
    {
        var peakSpeed = _gatewaySpeedTracker.GetPeakSpeed(gatewayId);
        var expiryTime = DateTime.UtcNow.Add(_ttl);
        // A null result from the tracker is cached too, so an unknown gateway is not re-queried
        // for five minutes.
        _cache[gatewayId] = (peakSpeed, expiryTime);
        return peakSpeed;
    }
}
