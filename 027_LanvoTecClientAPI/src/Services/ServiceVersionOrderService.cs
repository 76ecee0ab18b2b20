/*
 * Fetches pending service version orders and updates an order's status over a remote API. Each
 * call creates its own client through ConfigureHttpClient for this interface and disposes it at
 * the end.
 */
using LanvoTec.Client.API.Model;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Model.Dto;
using LanvoTec.Client.API.Services.Authentication;
using System.Net.Http;
using System.Threading;

namespace LanvoTec.Client.API.Services;

using Infrastructure.HttpClientUtils;
using Base;

public class ServiceVersionOrderService : IServiceVersionOrderService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IGarratoCloudService _garratoCloudService;
    private readonly IAuthService _authService;
    public ServiceVersionOrderService(IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService, IAuthService authService)
    {
        _httpClientFactory = httpClientFactory;
        _garratoCloudService = garratoCloudService;
        _authService = authService;
    }

    public async Task<ServiceVersionOrderResponse> GetNewServiceVersionOrders(ServiceVersionOrderRequest serviceVersionOrderRequest, CancellationToken cancellationToken)
    {
        using var httpClient = await ConfigureHttpClient.CreateClientPublicHttpClient<IServiceVersionOrderService>(_httpClientFactory, _garratoCloudService, _authService);
        // Orders are fetched with a POST, so the request object travels as a JSON body.
        var response = await httpClient.PostAsJsonAsync("v1/serviceVersionOrder", serviceVersionOrderRequest, cancellationToken);

        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();

        var serviceVersionOrderResponse =
            await response.Content.ReadAsAsync<ServiceVersionOrderResponse>();

        return serviceVersionOrderResponse;
    }

    public async Task UpdateServiceVersionOrderStatus(Guid serviceVersionOrderId, UpdateServiceVersionOrder updateServiceVersionOrder, CancellationToken cancellationToken)
    {
        using var httpClient = await ConfigureHttpClient.CreateClientPublicHttpClient<IServiceVersionOrderService>(_httpClientFactory, _garratoCloudService, _authService);
        // The order id goes into the route and the new status into the JSON body. Nothing is
        // returned, so success means no exception was thrown.
        var response = await httpClient.PutAsJsonAsync($"v1/serviceVersionOrder/{serviceVersionOrderId}", updateServiceVersionOrder, cancellationToken);

        response.EnsureSuccessStatusCode();
    }
}
