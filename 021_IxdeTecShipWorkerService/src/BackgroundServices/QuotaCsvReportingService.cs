/*
 * Periodically ships traffic CSV files to a shore server. Up to a configured number of CSVs, taken
 * in path order, are merged into ready/merged.csv with one header, gzipped and posted with a
 * bearer token, and the sources and merged file are deleted only when the upload succeeds. The
 * wait between passes starts from configuration and is replaced on each pass by the live-traffic
 * reporting interval from the network control configuration, and passes are skipped while a
 * registry flag reports reporting disabled. After any attempted upload the loop waits only the
 * short catch-up delay, so a backlog drains in quick batches; a disabled flag, no data or a merge
 * error waits the full interval. It runs only on Windows.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using IxdeTec.Ship.Common.Domain;
using IxdeTec.Ship.Common.Domain.NetworkControl;
using LanvoTec.Services.DigitalPlaformClient;
using MediatR;
using Microsoft.Win32;

namespace IxdeTec.Ship.Worker.Service.BackgroundServices;

using System.IO;

public class QuotaCsvReportingService : BackgroundService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<QuotaCsvReportingService> _logger;
    private readonly ILanvoTecClientService _lanvoTecService;
    private readonly IMediator _mediator;
    /// <summary>
    /// Defaults in milliseconds: 300000 is five minutes between passes, and 5000 is five seconds
    /// between backlog batches.
    /// </summary>
    private readonly int _defaultDelay = 300000;
    private readonly int _catchupDelay = 5000;
    /// <summary>
    /// This field and the next are overwritten from configuration at the start of ExecuteAsync, so
    /// the merge and the HTTP client use the configured values only after that has run.
    /// </summary>
    private int _maxFilesToSend = 20;
    private int _httpClientTimeoutMinutes = 10;

    public QuotaCsvReportingService(ILogger<QuotaCsvReportingService> logger, IServiceProvider serviceProvider, IHttpClientFactory httpClientFactory, ILanvoTecClientService lanvoTecService, IMediator mediator)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _lanvoTecService = lanvoTecService;
        _mediator = mediator;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        string mergedCsv = null;
        string[] mergedFiles = null;
        var config = _serviceProvider.GetRequiredService<IConfiguration>();
        var csvDir = GetCsvDir(config);
        var delay = config.GetValue<int?>("NetworkControl:Report:IntervalMs") ?? _defaultDelay;
        _maxFilesToSend = config.GetValue<int?>("NetworkControl:Report:MaxFilesToSend") ?? _maxFilesToSend;
        _httpClientTimeoutMinutes = config.GetValue<int?>("NetworkControl:Report:HttpTimeoutMinutes") ?? _httpClientTimeoutMinutes;

        _logger.LogDebug(
            "[{Service}] CsvDir: {CsvDir}, Delay: {Delay}, MaxFilesToSend: {MaxFilesToSend}, HttpTimeoutMinutes: {HttpTimeoutMinutes}",
            nameof(QuotaCsvReportingService), csvDir, delay, _maxFilesToSend,
            _httpClientTimeoutMinutes);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Get the reporting interval for the service
#pragma warning disable CA1416
            if (!OperatingSystem.IsWindows())
            {
                _logger.LogWarning("[{Service}] Currently only Windows is supported, skipping execution", nameof(QuotaCsvReportingService));
                // On any other platform the loop is left and the service stops for good rather
                // than polling.
                break;
            }
            var configCommon = new NetworkControlClientConfigCommon(_mediator);
            var rsConfig = await configCommon.LoadConfigurationAsync(stoppingToken);
            var ncConfig = rsConfig;
            if (ncConfig is not null)
            {
                // Minutes from the network control configuration become milliseconds, so 15 gives
                // 900000; if LiveTraffic or its interval is null, the delay becomes the
                // five-minute default rather than the IntervalMs value read at startup.
                delay = ncConfig?.LiveTraffic?.ReportingIntervalMin * 60000 ??
                        _defaultDelay;
            }

            // The registry flag is read again on every pass, so switching reporting on or off
            // takes effect on the next cycle without a restart.
            var isEnabled = NetworkControlRegistryCommon.CheckLiveTrafficReportingEnabled();

#pragma warning restore CA1416

            if (!isEnabled)
            {
                await Task.Delay(delay, stoppingToken);
                continue;
            }

            _logger.LogDebug("[{Service}] QuotaCsvReportingService is running", nameof(QuotaCsvReportingService));
            try
            {
                (mergedCsv,mergedFiles) = MergeDataForSending(csvDir);
                // An empty path means no CSV files were found, so nothing is sent until the next
                // full interval.
                if (string.IsNullOrEmpty(mergedCsv))
                {
                    _logger.LogInformation("[{Service}] No more data to send, skipping waiting {Delay} minutes before checking again",
                        nameof(QuotaCsvReportingService), TimeSpan.FromMilliseconds(delay).TotalMinutes);
                    await Task.Delay(delay, stoppingToken);
                    continue;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Service}] Failed to merge data for sending", nameof(QuotaCsvReportingService));
                await Task.Delay(delay, stoppingToken);
                continue;
            }

            try
            {
                var success = await SendDataToShore(mergedCsv);
                _logger.LogInformation(
                    "[{Service}] Finished sending data to shore server. Success: {Success}",
                    nameof(QuotaCsvReportingService), success);
                // On failure the source CSVs stay in place and are merged and sent again on the
                // next pass, and that merge rewrites merged.csv.
                if (success)
                {
                    // Source files are removed before the merged file; a file that cannot be
                    // deleted is only logged, so it would be included again in a later batch.
                    foreach (var file in mergedFiles)
                    {
                        DeleteFile(file);
                    }

                    _logger.LogInformation("[{Service}] Finished cleaning up merged CSVs",
                        nameof(QuotaCsvReportingService));
                    DeleteFile(mergedCsv);
                    _logger.LogInformation("[{Service}] Finished cleaning up sent CSV", nameof(QuotaCsvReportingService));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Service}] Failed to send data to shore server", nameof(QuotaCsvReportingService));
            }

            // don't wait too long between batches of data when draining backlog
            await Task.Delay(_catchupDelay, stoppingToken);
            mergedCsv = null;
            mergedFiles = null;
        }
    }

    /// <summary>
    /// Resolves the CSV folder. A NetworkControl:Report:CsvPath setting wins; otherwise non-Windows
    /// gets the base folder as is, and Windows reads NCDataDir from the registry, falls back to the
    /// base folder and appends TrafficLogs.
    /// </summary>
    public static string GetCsvDir(IConfiguration config)
    {
        var configCsvDir = config.GetValue<string>("NetworkControl:Report:CsvPath");
        if (configCsvDir != null)
        {
            return configCsvDir;
        }
        
        var baseFolder = Path.Combine("C:", "Garrato", "IxdeTec", "NetworkControl");
        var isWin32 =
#pragma warning disable CA1416
            OperatingSystem.IsWindows();
#pragma warning restore CA1416
        if (!isWin32)
        {
            return baseFolder;
        }

        var installDir = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARRATO\DuaCorePro\", "NCDataDir", null)
            ?.ToString() ?? baseFolder;
        return Path.Combine(installDir, "TrafficLogs");
    }

    private (string csvFile, string[] filesProcessed) MergeDataForSending(string csvPath)
    {
        // GetFiles searches only the top folder, so ready/merged.csv is never taken as input.
        // Order sorts full paths ordinally and Take keeps the first N; with 35 files and a limit
        // of 20, the first 20 go now and the other 15 on the next pass.
        var files = Directory.GetFiles(csvPath, "*.csv")
            .Order()
            .Take(_maxFilesToSend)
            .ToArray();

        if (files.Length == 0)
        {
            _logger.LogInformation("[{Service}] No CSV files found in {Path}",
                nameof(QuotaCsvReportingService), csvPath);
            return (string.Empty, files);
        }

        var readyDir = Path.Combine(csvPath, "ready");
        if (!Directory.Exists(readyDir))
        {
            Directory.CreateDirectory(readyDir);
        }

        var mergedCsvPath = Path.Combine(readyDir, "merged.csv");
        var headerLine = string.Empty;

        // The writer overwrites any previous merged.csv and is disposed when the method returns,
        // so the file is flushed before SendDataToShore reads it.
        using var writer = new StreamWriter(mergedCsvPath);
        for (var i = 0; i < files.Length; i++)
        {
            using var reader = new StreamReader(files[i]);
            // The first line of every file is consumed as its header. It is written only for the
            // first file, or for a later file while no non-empty header has been seen, so an empty
            // first file lets the second file's first line become the header.
            var header = reader.ReadLine() ?? string.Empty;

            if (i == 0 || string.IsNullOrEmpty(headerLine))
            {
                headerLine = header;
                writer.WriteLine(headerLine);
            }

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Data lines equal to the header, ignoring case and surrounding whitespace, are
                // dropped, so headers repeated inside files do not reach the merged output.
                if (!line.Trim().Equals(headerLine.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    writer.WriteLine(line);
                }
            }
        }

        return (mergedCsvPath, files);
    }

    /// <summary>
    /// Returns true only for a success status code; a missing file, a failed status or an exception
    /// from the request gives false, so the caller keeps the source CSVs. Compression and client
    /// creation run before the try, so their exceptions reach the caller's catch instead.
    /// </summary>
    private async Task<bool> SendDataToShore(string fileToSend)
    {
        if (!File.Exists(fileToSend))
        {
            _logger.LogInformation("[{Service}] Nothing to send, file {File} does not exist",
                nameof(QuotaCsvReportingService), fileToSend);
            return false;
        }

        var compressedFile = CompressFile(fileToSend);

        using var client = await CreateHttpClient();
        try
        {
            using var content = new ByteArrayContent(File.ReadAllBytes(compressedFile));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
            // The endpoint is appended to the base address with any trailing slash trimmed, so a
            // base address with or without a final slash yields exactly one slash before api.
            var res = await client.PostAsync(client.BaseAddress?.ToString().TrimEnd('/') + "/api/v1/Installation/ClientTrafficReport", content);

            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "[{Service}] Failed to send data to shore server, StatusCode: {StatusCode}, Message: {Reason}",
                    nameof(QuotaCsvReportingService), (int)res.StatusCode, res.ReasonPhrase);
                DeleteFile(compressedFile);
                return false;
            }

            _logger.LogInformation("[{Service}] Successfully sent data to shore server", nameof(QuotaCsvReportingService));
            DeleteFile(compressedFile);
            return true;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(
                "[{Service}] Failed to send data to shore server... Error Message: {ExMsg}",
                nameof(QuotaCsvReportingService), ex.Message);
            return false;
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogInformation("[{Service}] Send operation was cancelled: {ExMsg}",
                nameof(QuotaCsvReportingService), ex.Message);
            return false;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "[{Service}] Failed to send data to shore server", nameof(QuotaCsvReportingService));
            return false;
        }
    }

    /// <summary>
    /// Writes the input name plus .gz beside the input, replacing any existing one; the using block
    /// closes the gzip stream before the second size is logged, so that size covers the finished
    /// archive.
    /// </summary>
    private string CompressFile(string fileName)
    {
        var gzipFileName = fileName + ".gz";
        _logger.LogDebug("[{Service}] Compressing file {File}, original file size: {Size} bytes",
            nameof(QuotaCsvReportingService), fileName, new FileInfo(fileName).Length);
        using (var inFile = new FileStream(fileName, FileMode.Open))
        using (var outFile = new FileStream(gzipFileName, FileMode.Create))
        using (var gzip = new GZipStream(outFile, CompressionMode.Compress))
        {
            inFile.CopyTo(gzip);
        }

        _logger.LogDebug("[{Service}] Compressed file {File}, compressed file size: {Size} bytes",
            nameof(QuotaCsvReportingService), gzipFileName, new FileInfo(gzipFileName).Length);
        return gzipFileName;
    }

    /// <summary>
    /// Missing files are skipped and deletion errors are only logged, so cleanup never throws into
    /// the send loop.
    /// </summary>
    private void DeleteFile(string fileName)
    {
        if (!File.Exists(fileName))
        {
            _logger.LogDebug("[{Service}] Nothing to delete, {File} does not exist", 
                nameof(QuotaCsvReportingService), fileName);
            return;
        }

        try
        {
            File.Delete(fileName);
            _logger.LogDebug("[{Service}] Deleted file {File}", nameof(QuotaCsvReportingService), fileName);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "[{Service}] Failed to delete file {File}", nameof(QuotaCsvReportingService), fileName);
        }
    }

    /// <summary>
    /// Builds a factory client with a bearer token and the configured timeout, which is ten minutes
    /// with the default of 10. The base address comes from the platform client's
    /// nc-client-public-api server URL only when the factory client has none.
    /// </summary>
    private async Task<HttpClient> CreateHttpClient()
    {
        var config = _serviceProvider.GetRequiredService<IConfiguration>();

        var dpService = _serviceProvider.GetRequiredService<ILanvoTecClientService>();
        if (dpService is null)
        {
            _logger.LogCritical("[{Service}] LanvoTec Service is not available",
                nameof(QuotaCsvReportingService));
            throw new ArgumentNullException(nameof(dpService));
        }

        // A failed token lookup does not stop client creation; the authorization header then
        // carries an empty token.
        var token = await GetToken(false);
        var httpClient = _httpClientFactory.CreateClient();
        httpClient.BaseAddress ??= await dpService.GetServerUrl("nc-client-public-api");
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        httpClient.Timeout = TimeSpan.FromMinutes(_httpClientTimeoutMinutes);

        return httpClient;
    }

    /// <summary>
    /// Passes forceNew through to the platform client, and turns any exception into a logged error
    /// and an empty string.
    /// </summary>
    private async Task<string> GetToken(bool forceNew)
    {
        try
        {
            var token = await _lanvoTecService.GetToken(forceNew);
            return token;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Service}] Failed to get token from LanvoTec", nameof(QuotaCsvReportingService));
        }

        return string.Empty;
    }
}
