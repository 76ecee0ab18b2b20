using System.Net;
using System.Net.Http.Headers;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Handlers;

/// <summary>
/// Adds the LanvoTec client's bearer token where the request has none; on a 401 it asks for a new
/// token and resends the request once.
/// </summary>
public class AuthHandler : DelegatingHandler
{
    private readonly IServiceProvider _serviceProvider;

    public AuthHandler(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var lanvoTecClientService = scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>();

        request.Headers.Authorization ??= new AuthenticationHeaderValue("Bearer", await lanvoTecClientService.GetToken());
        var response = await base.SendAsync(request, cancellationToken);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await lanvoTecClientService.GetToken(true));
            return await base.SendAsync(request, cancellationToken);
        }

        return response;
    }
}
