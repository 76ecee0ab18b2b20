using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BranoLin.Client.Tests;

namespace IxdeTec.Transmission.Client.Tests;

[Collection(nameof(TransmissionCollection))]
public class EnhanceTests(TransmissionFixture fixture)
{
    /// <summary>
    /// A mail text sent to 014 with a token of 022 (a crew sign-in whose mail scope names
    /// emailclient as a resource) is introspected at 022 with the emailclient secret that 014 reads
    /// from the ship API, and comes back as the shore enhanced it; without a token it is refused.
    /// </summary>
    [Fact]
    public async Task EnhanceTakesATokenIntrospectedAtTheIdentityProvider()
    {
        await fixture.StartIdentityProvider();
        using var browser = new Browser(fixture.IdentityUrl);
        // 022 knows its clients once its worker has had their secrets made by the ship API.
        await TransmissionFixture.WaitFor(async () =>
            (await browser.Authorize("shipgui", "openid email profile mail")).IsSuccessStatusCode && browser.Html.Contains("Input.Password"));
        var redirect = await browser.Submit(("Input.Username", "crew@ship.example"), ("Input.Password", "Crew123!"), ("Input.Button", "Login"));
        var token = (string)(await browser.RedeemCode(redirect, "shipgui"))["access_token"];

        using var client = new HttpClient { BaseAddress = new Uri(fixture.ClientUrl) };
        var request = new { emailSubject = "Arrival", emailContent = "we arrive   tomorrow. the pilot is booked." };
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("api/v1/EmailEnhancement/Enhance", request)).StatusCode);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response = null;
        // 014 asks the ship API for the secret every 10 s until 022 has had it made.
        await TransmissionFixture.WaitFor(async () => (response = await client.PostAsJsonAsync("api/v1/EmailEnhancement/Enhance", request)).IsSuccessStatusCode);
        var reply = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.Equal("We arrive tomorrow. The pilot is booked.", reply["enhancedContent"]!.GetValue<string>());
        Assert.True(reply["clear"]!.GetValue<bool>());
    }
}
