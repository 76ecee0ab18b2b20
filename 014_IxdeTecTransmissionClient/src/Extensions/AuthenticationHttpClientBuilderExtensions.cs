/*
 * Attaches a bearer token to outgoing gRPC calls: AddAuthentication registers a callback that runs
 * for each call and passes that call's metadata to AddLinkCallCredentials, which fetches a token
 * and adds it as the Authorization header.
 */
namespace IxdeTec.Transmission.Client.Extensions;

using IxdeTec.Transmission.Client.Services.Auth;
using global::Grpc.Core;
using Microsoft.Extensions.DependencyInjection;

public static class AuthenticationHttpClientBuilderExtensions
{
    public static IHttpClientBuilder AddAuthentication(
        this IHttpClientBuilder httpClientBuilder)
    {
        return httpClientBuilder.AddCallCredentials(async (_, metadata, serviceProvider) =>
        {
            await AddLinkCallCredentials(metadata, serviceProvider);
        });
    }

    public static async Task AddLinkCallCredentials(this Metadata metadata, IServiceProvider serviceProvider)
    {
        // A new scope for each call lets the token retriever be a scoped service; it is disposed
        // once the header is added.
        using var scope = serviceProvider.CreateScope();

        var linkTokenRetriever = scope.ServiceProvider.GetRequiredService<IAuthTokenRetriever>();

        var linkToken = await linkTokenRetriever.RetrieveAsync();

        metadata.Add("Authorization", $"Bearer {linkToken}");
    }
}
