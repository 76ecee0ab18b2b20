/*
 * Activates an unattended installation by sending the request as JSON in a PUT to
 * v1/UnattendedInstallation/:Activate. A 400 response body is read as ProblemDetails, and its
 * Detail becomes an UnattendedActivationException. Any other non-success status throws
 * HttpRequestException, and a success body is read as ActivateUnattendedInstallationResult. Unlike
 * in InstallationInfoService, the client is built without an auth service and without await.
 */
using LanvoTec.Client.API.Exceptions;
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.HttpClientUtils;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Client.API.Services.UnattendedInstallation.Dto;
using LanvoTec.Data.Common.Json;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.UnattendedInstallation
{
  public class UnattendedInstallationService : IUnattendedInstallationService
  {
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IJsonSerializer _jsonSerializer;
    private readonly IGarratoCloudService _garratoCloudService;

    public UnattendedInstallationService(IHttpClientFactory httpClientFactory, IJsonSerializer jsonSerializer, IGarratoCloudService garratoCloudService)
    {
      _httpClientFactory = httpClientFactory;
      _jsonSerializer = jsonSerializer;
      _garratoCloudService = garratoCloudService;
    }

    public async Task<ActivateUnattendedInstallationResult> ActivateInstallation(
        ActivateUnattendedInstallationDto request, CancellationToken cancellationToken)
    {
      var client = ConfigureHttpClient.CreateClientPublicHttpClient<IUnattendedInstallationService>(
          _httpClientFactory, _garratoCloudService);

      var response = await client
          .PutAsJsonAsync("v1/UnattendedInstallation/:Activate", request, cancellationToken);

      // The 400 check must come before EnsureSuccessStatusCode. Otherwise that call would throw a
      // generic HttpRequestException and lose the server's detail text.
      if ( response.StatusCode==HttpStatusCode.BadRequest )
      {
        var content = await response.Content.ReadAsStringAsync();
        var error = _jsonSerializer.Deserialize<ProblemDetails>(content);
        throw new UnattendedActivationException(error.Detail);
      }

      response.EnsureSuccessStatusCode();
      var result = await response.Content.ReadAsAsync<ActivateUnattendedInstallationResult>();
      return result;
    }
  }
}
