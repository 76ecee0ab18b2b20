/*
 * Downloads the installer at the given address into installerPath. Only the headers are read
 * before returning, so the body streams into the file instead of being buffered. A non-success
 * status throws before the file is created, and an existing file at the path is overwritten.
 */
using LanvoTec.Client.API.Services.Base;

namespace LanvoTec.Client.API.Services;

/// <summary>
/// Streams an installer from its set-up link to the given file.
/// </summary>
public class DownloadInstallerService : IDownloadInstallerService
{
    private readonly HttpClient _httpClient;

    public DownloadInstallerService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task DownloadInstallerToDisk(string installer, string installerPath, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(installer, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(installerPath);
        await response.Content.CopyToAsync(file, cancellationToken);
    }
}
