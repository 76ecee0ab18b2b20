/*
 * Retries an outgoing HTTP request once after a 401. SendAsync forwards the request; on
 * Unauthorized it resolves IAuthService from a fresh DI scope, forces a new client token, replaces
 * the Bearer header and sends the same request again, returning that second response whatever its
 * status.
 */
using LanvoTec.Client.API.Services.Authentication;
using System.Net;
using System.Net.Http.Headers;

namespace LanvoTec.Client.API.Infrastructure.Handlers;

public class AuthHandler : DelegatingHandler
{
    private IServiceProvider _serviceProvider;

    public AuthHandler(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }


    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The handler holds only the provider, so a scope is opened per refresh and disposed
            // once the token is obtained.
            using var scope = _serviceProvider.CreateScope();
            var authService = scope.ServiceProvider.GetRequiredService<IAuthService>();

            var clientToken = await authService.ForceRefreshClientToken();

            // Must send the request again with the new found reference token.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clientToken.ReferenceToken);
            return await base.SendAsync(request, cancellationToken);
        }

        return response;
    }
}
