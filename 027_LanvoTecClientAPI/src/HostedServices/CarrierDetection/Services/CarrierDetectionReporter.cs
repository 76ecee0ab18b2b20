/*
 * Posts a carrier id and error text as JSON to v1/CarrierDetectionReport, using an HttpClient
 * built by ConfigureHttpClient with the factory, cloud service and auth service. Any exception
 * from creating the client or sending the request is logged as a warning and not rethrown, so
 * callers never see a failed report.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.HttpClientUtils;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.HostedServices.CarrierDetection.Services
{
  public class CarrierDetectionReporter: ICarrierDetectionReporter
  {
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IGarratoCloudService _garratoCloudService;
    private readonly IAuthService _authService;
    private readonly ILogger<CarrierDetectionReporter> _logger;

    public CarrierDetectionReporter(IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService, IAuthService authService, ILogger<CarrierDetectionReporter> logger)
    {
      _httpClientFactory = httpClientFactory;
      _garratoCloudService = garratoCloudService;
      _authService = authService;
      _logger = logger;
    }

    public async Task ReportCarrier(Guid providerId, string errorText)
    {
      
      // The property names are already camelCase, so they reach the server as carrierId and
      // errorText.
      var data = new
      {
        carrierId = providerId,
        errorText = errorText
      };

      try
      {
        // The client is disposed when the try block ends.
        using var httpClient = await ConfigureHttpClient.CreateClientPublicHttpClient<IServiceVersionOrderService>(_httpClientFactory, _garratoCloudService, _authService);
        // An error status code does not throw here, and the response is not inspected, so only
        // exceptions reach the warning below.
        var response = await httpClient.PostAsJsonAsync("v1/CarrierDetectionReport", data);
      }
      catch (Exception e)
      {
        _logger.LogWarning("Unable to report carrier to shore; Error Message {Error}", e.Message);
      }
      
    }
  }
}
