/*
 * Fetches installation information over HTTP as an InstallationInfoModel. ConfigureHttpClient
 * builds the client from the factory, IGarratoCloudService and the auth service, and the request
 * uses the relative path v1/installationInfo against that client's base address. A non-success
 * status throws HttpRequestException from EnsureSuccessStatusCode before any body is read.
 */
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.HttpClientUtils;
using LanvoTec.Client.API.Model.InstallationInfo;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.InstallationInfo
{
  public class InstallationInfoService : IInstallationInfoService
  {
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IGarratoCloudService _garratoCloudService;
    private readonly IAuthService _authService;
    private readonly ILogger<InstallationInfoService> _logger;

    public InstallationInfoService(
        IHttpClientFactory httpClientFactory,
        IGarratoCloudService garratoCloudService,
        IAuthService authService,
        ILogger<InstallationInfoService> logger)
    {
      _httpClientFactory = httpClientFactory;
      _garratoCloudService = garratoCloudService;
      _authService = authService;
      _logger = logger;
    }

    public async Task<InstallationInfoModel> GetInstallationInfo()
    {
      var client = await ConfigureHttpClient.CreateClientPublicHttpClient<IInstallationInfoService>(_httpClientFactory, _garratoCloudService, _authService);

      var response = await client.GetAsync($"v1/installationInfo");
      response.EnsureSuccessStatusCode();

      var result = await response.Content.ReadAsAsync<InstallationInfoModel>();
      return result;
    }
  }
}
