/*
 * Validates a token by posting it to an OAuth-style introspection endpoint and returns the email
 * the endpoint reports. The client id and secret are fetched lazily from the config service and
 * cached in fields. Introspect then sends them as HTTP Basic auth with a form body containing the
 * token.
 */
using IxdeTec.Client.Config;
using System.Net.Http.Json;
using System.Text;


namespace Smtp.Server.Services;

public class AuthenticationService : IAuthenticationService {
    private readonly HttpClient _httpClient;

    private readonly Config.ConfigClient _configClient;

    private string? _clientId;
    private string? _clientSecret;

    public AuthenticationService(HttpClient httpClient, Config.ConfigClient configClient) {
        _httpClient = httpClient;
        _configClient = configClient;
    }

    public async Task<IntrospectResult> Introspect(string token, CancellationToken cancellationToken) {
        await InitializeBasicAuthHeader();

        // Base64 encode and add to the authorization header.
        var encoded = Convert.ToBase64String(Encoding.ASCII.GetBytes(_clientId + ":" + _clientSecret));

        // The header goes on the client's default headers, so it also applies to every later
        // request made through this HttpClient instance.
        _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", encoded);

        var form = new FormUrlEncodedContent([
                new KeyValuePair<string, string>("token", token)
        ]);

        // The relative path resolves against the HttpClient's BaseAddress.
        var response = await _httpClient.PostAsync($"connect/introspect", form, cancellationToken);

        var result = await response.Content.ReadFromJsonAsync<IntrospectResult>(cancellationToken);
        // ReadFromJsonAsync yields null only when the body is the JSON literal null; malformed
        // JSON throws instead.
        if (result == null) {
            throw new Exception("Failed to get introspection result");
        }

        return result;
    }

    /// <summary>
    /// ??= fetches each value only while its field is still null, so a config lookup that returns
    /// null is repeated on the next call.
    /// </summary>
    public async ValueTask<(string? ClientId, string? ClientSecret)> InitializeBasicAuthHeader() {
        // Get configuration values from the config service
        _clientId ??= (await _configClient.GetConfigValueAsync(new() {
            Key = "SMTP_CLIENT_ID"
        }))
        .Value;
        _clientSecret ??= (await _configClient.GetConfigValueAsync(new() {
            Key = "SMTP_CLIENT_SECRET"
        }))
        .Value;

        return (_clientId, _clientSecret);
    }
}

public record IntrospectResult {
    public string? Email { get; set; }
}
