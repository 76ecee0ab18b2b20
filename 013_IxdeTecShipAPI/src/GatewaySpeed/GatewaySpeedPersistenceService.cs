/*
 * Restores peak gateway speeds from a JSON file at host startup and writes them back when
 * SavePeaksAsync is called. StartAsync loads the file through LoadPeaksAsync, hands a non-empty
 * result to the tracker and keeps it as the last saved snapshot. SavePeaksAsync compares incoming
 * peaks with that snapshot and rewrites the file only when they differ. The path comes from a
 * mediator query for the data directory, with the application-data folder as fallback. Load and
 * save failures are logged and swallowed rather than thrown, and StopAsync does nothing.
 */
using System.Text.Json;
using IxdeTec.Ship.Application.Services.GatewaySpeed;
using IxdeTec.Ship.Common.Domain.Queries;
using MediatR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.GatewaySpeed;

/// <summary>
/// Hosted service that persists peak gateway speed data to disk.
/// </summary>
public class GatewaySpeedPersistenceService : IHostedService
{
    private readonly IGatewaySpeedTracker _speedTracker;
    private readonly IMediator _mediator;
    private readonly ILogger<GatewaySpeedPersistenceService> _logger;
    
    private const string FileName = "GatewaySpeedPeaks.json";
    /// <summary>
    /// Snapshot of what was last loaded or written; while it is null, the first non-empty save
    /// always writes, because PeaksAreEqual returns false against null.
    /// </summary>
    private Dictionary<long, PeakGatewaySpeedData>? _lastSavedPeaks;

    public GatewaySpeedPersistenceService(
        IGatewaySpeedTracker speedTracker,
        IMediator mediator,
        ILogger<GatewaySpeedPersistenceService> logger)
    {
        _speedTracker = speedTracker;
        _mediator = mediator;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var peaks = await LoadPeaksAsync(cancellationToken);
            // An empty dictionary, which LoadPeaksAsync returns for a missing, unreadable or
            // null-deserialised file, leaves the tracker untouched and the snapshot null.
            if (peaks?.Count > 0)
            {
                _speedTracker.LoadPeakSpeeds(peaks);
                // Keeping the loaded values as the snapshot means saving the same values right
                // after startup does not rewrite the file.
                _lastSavedPeaks = peaks;
                _logger.LogInformation(
                    "[{ClassName}] Loaded {Count} peak speed records from file",
                    nameof(GatewaySpeedPersistenceService),
                    peaks.Count);
            }
            else
            {
                _logger.LogInformation(
                    "[{ClassName}] No existing peak speed data found (first run or file doesn't exist)",
                    nameof(GatewaySpeedPersistenceService));
            }
        }
        catch (Exception ex)
        {
            // LoadPeaksAsync catches its own failures, so this handles exceptions from the tracker
            // or logging; startup continues either way.
            _logger.LogWarning(ex,
                "[{ClassName}] Failed to load peak speeds on startup: {Error}",
                nameof(GatewaySpeedPersistenceService),
                ex.Message);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns an empty dictionary instead of null or an exception for a missing file, invalid
    /// JSON, a JSON null literal or any other failure; a missing file is not logged.
    /// </summary>
    public async Task<Dictionary<long, PeakGatewaySpeedData>> LoadPeaksAsync(CancellationToken cancellationToken)
    {
        try
        {
            var filePath = await GetFilePath(cancellationToken);
            if (!File.Exists(filePath))
            {
                return new Dictionary<long, PeakGatewaySpeedData>();
            }

            var json = await File.ReadAllTextAsync(filePath, cancellationToken);
            // Keys are gateway IDs read from JSON property names; the shared camelCase options
            // must match those used when saving.
            var peaks = JsonSerializer.Deserialize<Dictionary<long, PeakGatewaySpeedData>>(json, JsonOptions);
            return peaks ?? new Dictionary<long, PeakGatewaySpeedData>();
        }
        catch (FileNotFoundException)
        {
            return new Dictionary<long, PeakGatewaySpeedData>();
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex,
                "[{ClassName}] Failed to deserialize peak speeds from JSON: {Error}",
                nameof(GatewaySpeedPersistenceService),
                ex.Message);
            return new Dictionary<long, PeakGatewaySpeedData>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[{ClassName}] Failed to load peak speeds: {Error}",
                nameof(GatewaySpeedPersistenceService),
                ex.Message);
            return new Dictionary<long, PeakGatewaySpeedData>();
        }
    }

    public async Task SavePeaksAsync(IReadOnlyDictionary<long, PeakGatewaySpeedData> peaks, CancellationToken cancellationToken)
    {
        try
        {
            // An empty set is never written, so an existing file is not overwritten with no peaks.
            if (peaks.Count == 0)
            {
                _logger.LogDebug(
                    "[{ClassName}] No peak speeds to save (empty dictionary)",
                    nameof(GatewaySpeedPersistenceService));
                return;
            }

            // Skip if peaks haven't changed
            if (PeaksAreEqual(peaks, _lastSavedPeaks))
            {
                _logger.LogDebug(
                    "[{ClassName}] Peak speeds unchanged since last save, skipping write",
                    nameof(GatewaySpeedPersistenceService));
                return;
            }

            // The path is resolved again on each save rather than cached.
            var filePath = await GetFilePath(cancellationToken);
            var directory = Path.GetDirectoryName(filePath);
            // The data directory may not exist yet on the first save.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(peaks, JsonOptions);
            // The snapshot below is updated only after this write succeeds, so a failed write
            // leaves the next call free to retry.
            await File.WriteAllTextAsync(filePath, json, cancellationToken);
            
            // Update cache
            _lastSavedPeaks = new Dictionary<long, PeakGatewaySpeedData>(peaks);
            
            _logger.LogInformation(
                "[{ClassName}] Saved {Count} peak speed records to file",
                nameof(GatewaySpeedPersistenceService),
                peaks.Count);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex,
                "[{ClassName}] Permission denied writing peak speeds file: {Error}",
                nameof(GatewaySpeedPersistenceService),
                ex.Message);
        }
        catch (IOException ex)
        {
            _logger.LogError(ex,
                "[{ClassName}] IO error writing peak speeds file: {Error}",
                nameof(GatewaySpeedPersistenceService),
                ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[{ClassName}] Failed to save peak speeds: {Error}",
                nameof(GatewaySpeedPersistenceService),
                ex.Message);
        }
    }

    /// <summary>
    /// Asks the mediator for the data directory and appends the fixed file name; only
    /// NotImplementedException switches to the application-data folder, while other failures reach
    /// the callers' catch blocks.
    /// </summary>
    private async Task<string> GetFilePath(CancellationToken cancellationToken)
    {
        try
        {
            var dataDir = await _mediator.Send(new GetDataDirQuery(), cancellationToken);
            return Path.Combine(dataDir, FileName);
        }
        catch (NotImplementedException)
        {
            // Fallback to app data directory if handler not implemented
            var fallbackPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                FileName);
            _logger.LogWarning(
                "[{ClassName}] GetDataDirQuery not implemented, using fallback path: {Path}",
                nameof(GatewaySpeedPersistenceService),
                fallbackPath);
            return fallbackPath;
        }
    }

    /// <summary>
    /// Compares by value: counts must match and every gateway in the first set must exist in the
    /// second with the same four fields. For example, {1: download 500, upload 200} against {1:
    /// download 500, upload 250} differs on upload, so a write happens.
    /// </summary>
    private static bool PeaksAreEqual(IReadOnlyDictionary<long, PeakGatewaySpeedData> peaks1, Dictionary<long, PeakGatewaySpeedData>? peaks2)
    {
        if (peaks1 == null && peaks2 == null) return true;
        if (peaks1 == null || peaks2 == null) return false;
        if (peaks1.Count != peaks2.Count) return false;

        foreach (var (gatewayId, peak) in peaks1)
        {
            if (!peaks2.TryGetValue(gatewayId, out var otherPeak)) return false;
            if (peak.PeakDownloadSpeedKbps != otherPeak.PeakDownloadSpeedKbps ||
                peak.PeakUploadSpeedKbps != otherPeak.PeakUploadSpeedKbps ||
                peak.DownloadTimestamp != otherPeak.DownloadTimestamp ||
                peak.UploadTimestamp != otherPeak.UploadTimestamp)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Shared by load and save so property casing round-trips; indented output keeps the file
    /// readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
