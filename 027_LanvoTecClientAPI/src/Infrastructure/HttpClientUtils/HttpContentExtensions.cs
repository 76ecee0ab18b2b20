using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanvoTec.Client.API.Infrastructure.HttpClientUtils;

public static class HttpContentExtensions
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        // Fills get-only collections such as InstallationInfoModel.CarrierDetectionInfo.
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
    };

    /// <summary>
    /// Reads the JSON body as T; an empty body gives default (e.g. "no new service version order").
    /// </summary>
    public static async Task<T> ReadAsAsync<T>(this HttpContent content)
    {
        var text = await content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Options);
    }
}
