/*
 * Extension methods that build named HttpClient instances pointed at the client API URL. Both name
 * the client after the type argument T, so any factory settings registered under that name apply,
 * and both throw SystemException when the URL is null. The async overload also fetches the current
 * client token from IAuthService and sets it as the default Bearer header; the other leaves
 * authentication to the caller or to a message handler.
 */
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;
using System.Net.Http.Headers;

namespace LanvoTec.Client.API.Infrastructure.HttpClientUtils;

public static class ConfigureHttpClient
{
    public static async Task<HttpClient> CreateClientPublicHttpClient<T>(this IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService, IAuthService authService)
    {
        var client = httpClientFactory.CreateClient(typeof(T).Name);

        var clientApiUri = garratoCloudService.ClientApiUrl();
        if (clientApiUri is null)
        {
            throw new SystemException("Missing configuration for configuration API. This is a fatal error.");
        }

        var clientToken = await authService.GetClientToken();
        client.BaseAddress = clientApiUri;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", clientToken.ReferenceToken);
        return client;
    }

    public static HttpClient CreateClientPublicHttpClient<T>(this IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService)
    {
        var client = httpClientFactory.CreateClient(typeof(T).Name);

        var clientApiUri = garratoCloudService.ClientApiUrl();
        if (clientApiUri is null)
        {
            throw new SystemException("Missing configuration for configuration API. This is a fatal error.");
        }

        client.BaseAddress = clientApiUri;
        return client;
    }
}
