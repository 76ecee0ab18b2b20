/*
 * Sends installation data to a remote API: a public key, a rotating public key with its id and
 * type, and OS details. Each call builds a client through ConfigureHttpClient for this interface,
 * posts a DTO as JSON to a relative path, and disposes the client when the method ends.
 */
namespace LanvoTec.Client.API.Services;

using Base;
using CSharpFunctionalExtensions;
using Infrastructure.HttpClientUtils;
using Microsoft.Extensions.Logging;
using Model;
using Model.Dto;
using System.Net.Http;

public class RuntimeInformationShoreReportService : IRuntimeInformationShoreReportService
{
    private readonly ILogger<RuntimeInformationShoreReportService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IGarratoCloudService _garratoCloudService;
    private readonly Authentication.IAuthService _authService;
    public RuntimeInformationShoreReportService(ILogger<RuntimeInformationShoreReportService> logger, IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService, Authentication.IAuthService authService)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _garratoCloudService = garratoCloudService;
        _authService = authService;
    }

    public async Task<bool> SendPublicKey(string publicKey)
    {
        _logger.LogInformation("Sending public key to server");

        var data = new KeysDto
        {
            PublicKey = publicKey
        };

        // The route is relative, so it resolves against whatever base address the created client
        // carries.
        using var httpClient = await ConfigureHttpClient.CreateClientPublicHttpClient<IRuntimeInformationShoreReportService>(_httpClientFactory, _garratoCloudService, _authService);
        var response = await httpClient.PostAsJsonAsync("v1/installationinfo/publickey", data);

        // A non-success status throws HttpRequestException, so this method either returns true or
        // throws. The other two methods work the same way.
        response.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<bool> SendRotatingPublicKey(Guid rotatingKeyId, string rotatingKeyType, string rotatingPublicKey)
    {
        _logger.LogInformation("Sending rotating public key to server");

        var data = new RotatingPublicKeyDto
        {
            RotatingKeyId = rotatingKeyId,
            RotatingKeyType = rotatingKeyType,
            RotatingPublicKey = rotatingPublicKey
        };

        // A new client is created for each call, as in SendPublicKey, and disposed when the method
        // ends.
        using var httpClient = await ConfigureHttpClient.CreateClientPublicHttpClient<IRuntimeInformationShoreReportService>(_httpClientFactory, _garratoCloudService, _authService);
        var response = await httpClient.PostAsJsonAsync("v1/installationinfo/RotatingPublicKey", data);

        response.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<bool> ReportOsInformation(string installationId, string osType, string osArch,
        string osDescription, string osProductName)
    {
        _logger.LogInformation("Reporting OS {osType}/{arch} with description {description}", osType, osArch, osDescription);

        // osArch is sent as Bitness. RegisteredAt is stamped with the UTC time of sending rather
        // than taken from the caller.
        var data = new OperatingSystemInfoDto
        {
            Type = osType,
            Description = osDescription,
            Bitness = osArch,
            ProductName = osProductName,
            RegisteredAt = DateTime.UtcNow
        };

        using var httpClient = await ConfigureHttpClient.CreateClientPublicHttpClient<IRuntimeInformationShoreReportService>(_httpClientFactory, _garratoCloudService, _authService);
        var response = await httpClient.PostAsJsonAsync("v1/serviceInfo/os", data);

        response.EnsureSuccessStatusCode();
        return true;
    }

}
