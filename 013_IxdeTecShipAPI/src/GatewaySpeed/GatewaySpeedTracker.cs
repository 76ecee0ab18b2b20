/*
 * Keeps in-memory speed readings per gateway id: the latest reading, a window of readings kept
 * until the next cleanup, and peaks loaded from outside. UpdateSpeed feeds the first two. Peak and
 * statistics queries scan the window, and peak queries also merge in the loaded peaks.
 * CleanupOldData trims the window by timestamp and drops a gateway's latest reading once its
 * window empties.
 */
using System.Collections.Concurrent;
using IxdeTec.Ship.Application.Services.GatewaySpeed;

namespace IxdeTec.Ship.API.GatewaySpeed;

public class GatewaySpeedTracker : IGatewaySpeedTracker
{
    /// <summary>
    /// Latest reading per gateway id, overwritten on each update and exposed directly by
    /// GetAllCurrentSpeeds.
    /// </summary>
    private readonly ConcurrentDictionary<long, GatewaySpeedData> _currentSpeeds = new();
    /// <summary>
    /// Every reading per gateway since the last cleanup; the source for window peaks and
    /// statistics.
    /// </summary>
    private readonly ConcurrentDictionary<long, ConcurrentBag<GatewaySpeedData>> _gatewaySpeedRetentionWindow = new();
    /// <summary>
    /// Peaks supplied through LoadPeakSpeeds; only read here, and never trimmed by cleanup.
    /// </summary>
    private readonly ConcurrentDictionary<long, PeakGatewaySpeedData> _persistedPeaks = new();

    public void UpdateSpeed(GatewaySpeedData speedData)
    {
        _currentSpeeds[speedData.GatewayId] = speedData;
        var gatewaySpeedData = _gatewaySpeedRetentionWindow.GetOrAdd(speedData.GatewayId,
            static _ => { return new ConcurrentBag<GatewaySpeedData>(); });
        gatewaySpeedData.Add(speedData);
    }

    public GatewaySpeedData? GetCurrentSpeed(long gatewayId)
    {
        return _currentSpeeds.TryGetValue(gatewayId, out var speed) ? speed : null;
    }

    public PeakGatewaySpeedData? GetPeakSpeed(long gatewayId)
    {
        PeakGatewaySpeedData? ephemeralPeak = null;
        // An absent or empty window leaves the window peak null, so the result is just the loaded
        // peak or null.
        if (_gatewaySpeedRetentionWindow.TryGetValue(gatewayId, out var speeds) && !speeds.IsEmpty)
        {
            // Download and upload peaks are chosen separately, so they may come from different
            // readings, each keeping its own timestamp.
            var maxDownloadData = speeds.MaxBy(s => s.DownloadSpeedKbps);
            var maxUploadData = speeds.MaxBy(s => s.UploadSpeedKbps);

            ephemeralPeak = new PeakGatewaySpeedData(
                gatewayId,
                maxDownloadData!.DownloadSpeedKbps,
                maxUploadData!.UploadSpeedKbps,
                maxUploadData.Timestamp,
                maxDownloadData.Timestamp
            );
        }
        _persistedPeaks.TryGetValue(gatewayId, out var persistedPeak);
        return MergePeaks(ephemeralPeak, persistedPeak);
    }

    private static PeakGatewaySpeedData? MergePeaks(PeakGatewaySpeedData? peak1, PeakGatewaySpeedData? peak2)
    {
        // Each direction takes the larger value, and the first argument wins ties. Example: window
        // 800 down/200 up with loaded 900 down/150 up gives 900 down with the loaded timestamp and
        // 200 up with the window timestamp.
        if (peak1 == null) return peak2;
        if (peak2 == null) return peak1;
        var (peakDown, downTimestamp) = peak1.PeakDownloadSpeedKbps >= peak2.PeakDownloadSpeedKbps
            ? (peak1.PeakDownloadSpeedKbps, peak1.DownloadTimestamp)
            : (peak2.PeakDownloadSpeedKbps, peak2.DownloadTimestamp);
        var (peakUp, upTimestamp) = peak1.PeakUploadSpeedKbps >= peak2.PeakUploadSpeedKbps
            ? (peak1.PeakUploadSpeedKbps, peak1.UploadTimestamp)
            : (peak2.PeakUploadSpeedKbps, peak2.UploadTimestamp);
        return new PeakGatewaySpeedData(peak1.GatewayId, peakDown, peakUp, upTimestamp, downTimestamp);
    }

    public IReadOnlyDictionary<long, GatewaySpeedData> GetAllCurrentSpeeds()
    {
        return _currentSpeeds;
    }

    public GatewaySpeedData? GetAggregateSpeed()
    {
        // Returns whatever reading was stored under gateway id 0.
        return GetCurrentSpeed(0);
    }

    public void CleanupOldData(TimeSpan retentionPeriod)
    {
        // Readings stamped at or after the cutoff are kept; a 5-minute period at 12:00 UTC keeps
        // readings from 11:55 on.
        var cutoffTime = DateTime.UtcNow - retentionPeriod;
        foreach (var (gatewayId, speedDataBag) in _gatewaySpeedRetentionWindow)
        {
            var dataToKeep = speedDataBag
                .Where(s => s.Timestamp >= cutoffTime)
                .ToList();
            // A fresh bag replaces the old one because ConcurrentBag cannot remove chosen items.
            if (dataToKeep.Count != 0)
            {
                var newBag = new ConcurrentBag<GatewaySpeedData>();
                foreach (var s in dataToKeep)
                {
                    newBag.Add(s);
                }
                _gatewaySpeedRetentionWindow[gatewayId] = newBag;
            }
            else
            {
                // With nothing left, the gateway is dropped from the window and from current
                // speeds, but a loaded peak stays.
                _gatewaySpeedRetentionWindow.TryRemove(gatewayId, out _);
                _currentSpeeds.TryRemove(gatewayId, out _);
            }
        }
    }

    public GatewaySpeedStatistics? GetStatistics(long gatewayId)
    {
        // Returns null when the gateway has no window readings.
        if (!_gatewaySpeedRetentionWindow.TryGetValue(gatewayId, out var speedDataList) || speedDataList.IsEmpty)
        {
            return null;
        }

        var dataList = speedDataList.ToList();
        var firstReading = DateTime.MaxValue;
        var latestReading = DateTime.MinValue;
        var latestSpeed = dataList[0];
        long totalDownload = 0;
        long totalUpload = 0;
        long minDownload = long.MaxValue;
        long maxDownload = long.MinValue;
        var minUpload = long.MaxValue;
        var maxUpload = long.MinValue;
        foreach (var speed in dataList)
        {
            if (speed.Timestamp < firstReading)
                firstReading = speed.Timestamp;
            if (speed.Timestamp > latestReading)
            {
                latestReading = speed.Timestamp;
                latestSpeed = speed;
            }

            totalDownload += speed.DownloadSpeedKbps;
            totalUpload += speed.UploadSpeedKbps;

            if (speed.DownloadSpeedKbps < minDownload)
                minDownload = speed.DownloadSpeedKbps;
            if (speed.DownloadSpeedKbps > maxDownload)
                maxDownload = speed.DownloadSpeedKbps;

            if (speed.UploadSpeedKbps < minUpload)
                minUpload = speed.UploadSpeedKbps;
            if (speed.UploadSpeedKbps > maxUpload)
                maxUpload = speed.UploadSpeedKbps;
        }

        // Integer division truncates: download readings of 100 and 101 average to 100.
        var averageDownload = totalDownload / dataList.Count;
        var averageUpload = totalUpload / dataList.Count;

        var downloadStats = new SpeedDirectionStatistics(
            latestSpeed.DownloadSpeedKbps,
            averageDownload,
            minDownload,
            maxDownload);

        var uploadStats = new SpeedDirectionStatistics(
            latestSpeed.UploadSpeedKbps,
            averageUpload,
            minUpload,
            maxUpload);

        return new GatewaySpeedStatistics(gatewayId, downloadStats, uploadStats, firstReading, latestReading,
            dataList.Count);
    }

    public IReadOnlyDictionary<long, PeakGatewaySpeedData> GetAllPeakSpeeds()
    {
        // Get all gateway IDs from both snapshots and persisted peaks
        var gatewayIds = _gatewaySpeedRetentionWindow.Keys.Union(_persistedPeaks.Keys).Distinct();
        var peaks = new Dictionary<long, PeakGatewaySpeedData>();
        // Each id goes through GetPeakSpeed, so the result uses the same window-versus-loaded
        // merge as a single-gateway query.
        foreach (var gatewayId in gatewayIds)
        {
            var peak = GetPeakSpeed(gatewayId);
            if (peak != null)
            {
                peaks[gatewayId] = peak;
            }
        }

        return peaks;
    }

    public void LoadPeakSpeeds(IReadOnlyDictionary<long, PeakGatewaySpeedData> peakSpeeds)
    {
        foreach (var (gatewayId, peakData) in peakSpeeds)
        {
            // Overwrites any earlier loaded peak for the same id; ids absent from the input keep
            // their loaded peak.
            _persistedPeaks[gatewayId] = peakData;
        }
    }
}
