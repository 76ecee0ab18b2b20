/*
 * Reports a service's version to a remote API and deletes it there. Each call creates its own
 * client through ConfigureHttpClient for this interface and returns the response body as a string.
 */
namespace LanvoTec.Client.API.Services;

using Base;
using System.Net.Http;
using Authentication;
using Infrastructure.HttpClientUtils;
using Model;

public class ServiceVersionShoreReportService : IServiceVersionShoreReportService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IGarratoCloudService _garratoCloudService;
    private readonly IAuthService _authService;

    public ServiceVersionShoreReportService(IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService, IAuthService authService)
    {
        _httpClientFactory = httpClientFactory;
        _garratoCloudService = garratoCloudService;
        _authService = authService;
    }

    public async Task<string> UpdateVersion(string installationId, string serviceName, string version, string assemblyProductVersion, DateTime updatedUtc)
    {
        // updatedUtc is sent as InstalledAt, so the caller's timestamp becomes the install time on
        // the remote record.
        var data = new ServiceVersionShoreDto
        {
            InstallationId = installationId,
            ServiceName =  serviceName,
            Version = version,
            InstalledAt = updatedUtc,
            AssemblyProductVersion = assemblyProductVersion
        };

        using var httpClient = await ConfigureHttpClient.CreateClientPublicHttpClient<IServiceVersionShoreReportService>(_httpClientFactory, _garratoCloudService, _authService);
        var response = await httpClient.PostAsJsonAsync("v1/serviceInfo/service", data);

        // A non-success status throws HttpRequestException. On success the whole body is returned
        // as text, or an empty string if the server sends none.
        response.EnsureSuccessStatusCode();

        var location = await response.Content.ReadAsStringAsync();

        return location;
    }

    public async Task<string> DeleteVersionInfo(string installationId, string serviceName)
    {
        using var httpClient = await ConfigureHttpClient.CreateClientPublicHttpClient<IServiceVersionShoreReportService>(_httpClientFactory, _garratoCloudService, _authService);
        // The service name is placed in the route as given. The body of the delete response is
        // returned the same way as in UpdateVersion.
        var response = await httpClient.DeleteAsync($"v1/serviceInfo/service/{serviceName}");

        response.EnsureSuccessStatusCode();

        var location = await response.Content.ReadAsStringAsync();

        return location;
    }
}
