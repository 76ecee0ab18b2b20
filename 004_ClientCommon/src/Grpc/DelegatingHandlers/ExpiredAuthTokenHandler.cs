/*
 * Sends each request once. On a 401 Unauthorized response, it gets a new token from a scoped
 * IRefreshService, sets that token as the Bearer Authorization header, and sends the same request
 * message again.
 */
using System.Net;
using System.Net.Http.Headers;
using Client.Common.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Client.Common.Grpc.DelegatingHandlers;

public class ExpiredAuthTokenHandler : DelegatingHandler
{
    private readonly IServiceProvider _serviceProvider;

    public ExpiredAuthTokenHandler(HttpMessageHandler innerHandler, IServiceProvider serviceProvider)
        : base(innerHandler)
    {
        _serviceProvider = serviceProvider;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // A new scope is created for each refresh so that scoped services can be resolved from
            // the root provider, and it is disposed when the method returns.
            using var scope = _serviceProvider.CreateScope();
            var refreshService = scope.ServiceProvider.GetRequiredService<IRefreshService>();

            var newToken = await refreshService.RefreshTokenAsync();

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", newToken);

            // The second response is returned as it is, so a repeated 401 does not trigger another
            // refresh.
            return await base.SendAsync(request, cancellationToken);
        }

        return response;
    }
}
