/*
 * Drives the identity provider's login pages and OpenIddict endpoints end to end, the way a
 * browser and the client apps would, and checks the outcome from several sides. Each test opens a
 * Browser on fx.Url, starts an authorization, posts the page forms, and asserts on the path,
 * errors or HTML it lands on. It then checks side effects: rows through a database scope from
 * fx.Services, claims through the userinfo endpoint, or answers from the Ship API at
 * fx.ShipApiUrl. Tests that add users give them Unique emails, so they can share the "identity
 * provider" collection's database without clashing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BranoLin.Client.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BranoLin.Client.Tests;

/// <summary>The login pages and the OpenIddict endpoints, against the Ship API (013) on the ship database stand-in.</summary>
[Collection("identity provider")]
public class PagesTests(IdentityProviderFixture fx)
{
    private static string Unique(string name) => $"{name}.{Guid.NewGuid().ToString("N")[..8]}@ship.example";

    [Fact]
    public async Task Login_code_flow_with_PKCE_refresh_userinfo_the_ship_api_and_logout()
    {
        using var browser = new Browser(fx.Url);
        // offline_access is the OpenID Connect scope for a refresh token, which the refresh step
        // below needs.
        await browser.Authorize("shipgui", "openid email profile offline_access api mail");
        Assert.Equal("/Account/Login", browser.Address.AbsolutePath);

        // A wrong password: the page shows the error and records a failed login.
        await browser.Submit(("Input.Username", "crew@ship.example"), ("Input.Password", "wrong"), ("Input.Button", "Login"));
        Assert.Equal("/Account/Login", browser.Address.AbsolutePath);
        Assert.Contains("Invalid email or password", browser.Errors);
        // ApplicationDbContext is taken from its own scope, and the await using disposes that
        // scope before the test goes on.
        await using (var scope = fx.Services.CreateAsyncScope())
        {
            var details = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().UserActivities
                .Where(x => x.User.Email == "crew@ship.example").Select(x => x.Details).ToListAsync();
            Assert.Contains(details, d => d.Contains("Failed login"));
        }

        // The seeded crew user has no role accounts, so the login goes straight back to the client.
        var redirect = await browser.Submit(("Input.Username", "crew@ship.example"), ("Input.Password", "Crew123!"), ("Input.Button", "Login"));
        // A successful login answers with a redirect, not a page, so the test reads the code from
        // the Location header.
        Assert.StartsWith(Browser.WebmailRedirectUri + "?code=", redirect.Headers.Location!.AbsoluteUri);
        var tokens = await browser.RedeemCode(redirect, "shipgui");
        var accessToken = (string)tokens["access_token"];
        Assert.NotNull(tokens["refresh_token"]);

        using var http = new HttpClient { BaseAddress = new Uri(fx.Url) };
        // The refresh request sends only client_id, with no client secret, unlike the roundcube
        // redemption below.
        var refreshed = await http.PostAsync("connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token", ["refresh_token"] = (string)tokens["refresh_token"], ["client_id"] = "shipgui",
        }));
        Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
        // Refreshing must issue a new access token, so it has to differ from the one first
        // redeemed.
        Assert.NotEqual(accessToken, (string)(await refreshed.Content.ReadFromJsonAsync<JsonObject>())!["access_token"]);
        // A page on another site that calls in is not let read the answer.
        var crossSite = new HttpRequestMessage(HttpMethod.Get, ".well-known/openid-configuration") { Headers = { { "Origin", "http://elsewhere.example" } } };
        Assert.False((await http.SendAsync(crossSite)).Headers.Contains("Access-Control-Allow-Origin"));

        var userInfo = await UserInfo(accessToken);
        Assert.Equal("7000000003", (string)userInfo["sub"]);
        Assert.Equal("crew@ship.example", (string)userInfo["email"]);

        // 013 introspects the token at 022 as the shipapi client: a crew token is known but lacks the permission.
        using var shipApi = new HttpClient { BaseAddress = new Uri(fx.ShipApiUrl) };
        // Forbidden shows the token was recognised but lacks the permission; the garbage token
        // below gets Unauthorized, because it is not recognised at all.
        Assert.Equal(HttpStatusCode.Forbidden, (await shipApi.SendAsync(Bearer(HttpMethod.Get, "api/v1/Account", accessToken))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await shipApi.SendAsync(Bearer(HttpMethod.Get, "api/v1/Account", "not-a-token"))).StatusCode);

        // Logout returns to the client's address with its state, and the next authorization asks for a login again.
        var logout = await browser.Go("connect/logout?" + Browser.Query(("post_logout_redirect_uri", "http://localhost/goodbye"), ("state", "s1")));
        Assert.Equal("http://localhost/goodbye?state=s1", logout.Headers.Location!.AbsoluteUri);
        // No scopes are passed here; only the redirect to the login page matters, which shows the
        // logout ended the session.
        await browser.Authorize("shipgui");
        Assert.Equal("/Account/Login", browser.Address.AbsolutePath);
    }

    [Fact]
    public async Task A_forced_password_change_keeps_to_the_ship_policy()
    {
        var email = Unique("forced");
        // forceChangePassword makes a correct login stop at the change-password page instead of
        // redirecting to the client.
        await ShipDatabase.AddUser("Forced Change", email, "Start123!", groupId: ShipDatabase.OfficersGroup, forceChangePassword: true, onHire: true);
        using var browser = new Browser(fx.Url);
        await browser.Authorize("shipgui");
        await browser.Submit(("Input.Username", email), ("Input.Password", "Start123!"), ("Input.Button", "Login"));
        Assert.Equal("/Account/ChangePassword", browser.Address.AbsolutePath);
        Assert.Contains("At least 8 characters", browser.Html);

        // The policy refuses this password, so the page stays put and shows the criteria error
        // rather than redirecting.
        await browser.Submit(("Input.NewPassword", "weakpassword"), ("Input.ConfirmNewPassword", "weakpassword"));
        Assert.Equal("/Account/ChangePassword", browser.Address.AbsolutePath);
        Assert.Contains("Password doesn't meet the required criteria", browser.Errors);

        var redirect = await browser.Submit(("Input.NewPassword", "Better123!"), ("Input.ConfirmNewPassword", "Better123!"));
        Assert.StartsWith(Browser.WebmailRedirectUri + "?code=", redirect.Headers.Location!.AbsoluteUri);

        // The new password is the one the Ship API now takes.
        using var again = new Browser(fx.Url);
        await again.Authorize("shipgui");
        redirect = await again.Submit(("Input.Username", email), ("Input.Password", "Better123!"), ("Input.Button", "Login"));
        Assert.StartsWith(Browser.WebmailRedirectUri + "?code=", redirect.Headers.Location!.AbsoluteUri);
    }

    [Fact]
    public async Task ChooseRole_signs_in_as_the_chosen_role_and_lists_the_last_chosen_first()
    {
        // The two stationary users become role accounts once AddRankWithRoles ties them to the
        // rank the bosun is given.
        var deckA = await ShipDatabase.AddUser("A Deck Office", Unique("deck-a"), "Role123!", stationary: true);
        var deckB = await ShipDatabase.AddUser("B Deck Office", Unique("deck-b"), "Role123!", stationary: true);
        var rank = await ShipDatabase.AddRankWithRoles("Bosun " + Guid.NewGuid().ToString("N")[..6], deckA, deckB);
        var email = Unique("bosun");
        var bosun = await ShipDatabase.AddUser("Bob Bosun", email, "Bosun123!", rankId: rank, groupId: ShipDatabase.OfficersGroup, onHire: true);

        using var browser = new Browser(fx.Url);
        await browser.Authorize("shipgui");
        await browser.Submit(("Input.Username", email), ("Input.Password", "Bosun123!"), ("Input.Button", "Login"));
        Assert.Equal("/Account/ChooseRole", browser.Address.AbsolutePath);
        // With no role chosen before, A Deck Office is listed ahead of B Deck Office.
        Assert.True(browser.Html.IndexOf("A Deck Office") < browser.Html.IndexOf("B Deck Office"));

        // The form field takes the role account's id, so picking deckB should sign in as that
        // account.
        var redirect = await browser.Submit(("Input.AccountId", deckB.ToString()));
        var userInfo = await UserInfo((string)(await browser.RedeemCode(redirect, "shipgui"))["access_token"]);
        // sub becomes the chosen role account, while originsub and originemail keep the person who
        // actually logged in.
        Assert.Equal(deckB.ToString(), (string)userInfo["sub"]);
        Assert.Equal(bosun.ToString(), (string)userInfo["originsub"]);
        Assert.Equal(email, (string)userInfo["originemail"]);

        // The next login lists the role chosen last first.
        await browser.Go("connect/logout");
        await browser.Authorize("shipgui");
        await browser.Submit(("Input.Username", email), ("Input.Password", "Bosun123!"), ("Input.Button", "Login"));
        Assert.Equal("/Account/ChooseRole", browser.Address.AbsolutePath);
        Assert.True(browser.Html.IndexOf("B Deck Office") < browser.Html.IndexOf("A Deck Office"));
    }

    [Fact]
    public async Task ForgotPassword_sends_the_request_and_names_the_approvers()
    {
        var email = Unique("forgot");
        await ShipDatabase.AddUser("Forgetful", email, "Forgot123!", groupId: ShipDatabase.OfficersGroup, onHire: true);
        using var browser = new Browser(fx.Url);
        await browser.Go("Account/Login");
        // The login form's button value leads to the forgot-password page without any credentials.
        await browser.Submit(("Input.Button", "ForgotPassword"));
        Assert.Equal("/Account/ForgotPassword", browser.Address.AbsolutePath);

        // Sent without a name, the page stays and says the user is not valid.
        await browser.Submit(("Input.Button", "Submit"));
        Assert.Equal("/Account/ForgotPassword", browser.Address.AbsolutePath);
        Assert.Contains("Invalid user", browser.Html);

        await browser.Submit(("Input.Username", email), ("Input.Button", "Submit"));
        Assert.Equal("/Account/ForgotPassword/RequestSent", browser.Address.AbsolutePath);
        // The seeded approver: Ship Admin's group may write function 51 (approving password resets).
        Assert.Contains("Ship Admin", browser.Html);

        // An empty submit on the request-sent page returns to the login.
        await browser.Submit();
        Assert.Equal("/Account/Login", browser.Address.AbsolutePath);
    }

    [Fact]
    public async Task A_crew_member_without_a_hire_requests_sign_on_and_goes_on_once_approved()
    {
        var email = Unique("joiner");
        // No onHire here, so the user has no hire and the login is sent to RequestSignOn.
        await ShipDatabase.AddUser("Jo Joiner", email, "Joiner123!", groupId: ShipDatabase.CrewGroup);
        using var browser = new Browser(fx.Url);
        await browser.Authorize("shipgui");
        await browser.Submit(("Input.Username", email), ("Input.Password", "Joiner123!"), ("Input.Button", "Login"));
        Assert.Equal("/Account/RequestSignOn", browser.Address.AbsolutePath);
        Assert.Contains("MV Example", browser.Html);

        // The end date is 20 days from today in yyyy-MM-dd form, for example 2024-01-01 plus 20
        // days gives 2024-01-21.
        await browser.Submit(("Input.To", DateTime.UtcNow.AddDays(20).ToString("yyyy-MM-dd")), ("Input.Button", "RegisterSignOn"));
        Assert.Equal("/Account/RequestSignOn/Pending", browser.Address.AbsolutePath);
        // Reloading the same address stays on Pending while the request is unapproved.
        await browser.Go(browser.Address.PathAndQuery);
        Assert.Equal("/Account/RequestSignOn/Pending", browser.Address.AbsolutePath);

        // An officer approves the sign-on through the Ship API; the next visit goes on.
        using var shipApi = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(fx.ShipApiUrl) };
        (await shipApi.PostAsJsonAsync("api/v1/Authentication/Login", new { username = "admin@ship.example", password = "Admin123!" })).EnsureSuccessStatusCode();
        var pending = (await shipApi.GetFromJsonAsync<JsonNode>("api/v1/Hire/Pending"))!;
        // FindHireId searches the pending list for the entry holding this user's email, whatever
        // its nesting.
        var hireId = FindHireId(pending, email);
        (await shipApi.PutAsync($"api/v1/Hire/Crew/{hireId}/:Approve", null)).EnsureSuccessStatusCode();

        // After approval, the same pending address now redirects to the client with a code.
        var redirect = await browser.Go(browser.Address.PathAndQuery);
        Assert.StartsWith(Browser.WebmailRedirectUri + "?code=", redirect.Headers.Location!.AbsoluteUri);
    }

    [Fact]
    public async Task Roundcube_uses_its_secret_and_a_user_without_webmail_rights_is_sent_to_WebmailMoved()
    {
        // The real roundcube secret is read from the ship database's configuration.
        var secret = await ShipDatabase.ConfigValue("ROUNDCUBE_CLIENT_SECRET");
        using (var browser = new Browser(fx.Url))
        {
            await browser.Authorize("roundcube", "openid email profile mail");
            var redirect = await browser.Submit(("Input.Username", "crew@ship.example"), ("Input.Password", "Crew123!"), ("Input.Button", "Login"));
            // With the wrong secret, the token response carries no access_token. A fresh login and
            // code are then used for the right secret.
            Assert.Null((await browser.RedeemCode(redirect, "roundcube", "wrong-secret"))["access_token"]);
            await browser.Go("connect/logout");
            await browser.Authorize("roundcube", "openid email profile mail");
            redirect = await browser.Submit(("Input.Username", "crew@ship.example"), ("Input.Password", "Crew123!"), ("Input.Button", "Login"));
            Assert.NotNull((await browser.RedeemCode(redirect, "roundcube", secret))["access_token"]);
        }

        var email = Unique("nomail");
        // Without a groupId the user lacks webmail rights, so the roundcube login lands on
        // WebmailMoved.
        await ShipDatabase.AddUser("No Mail", email, "NoMail123!", onHire: true);
        using (var browser = new Browser(fx.Url))
        {
            await browser.Authorize("roundcube", "openid email profile mail");
            await browser.Submit(("Input.Username", email), ("Input.Password", "NoMail123!"), ("Input.Button", "Login"));
            Assert.Equal("/Account/WebmailMoved", browser.Address.AbsolutePath);
        }
    }

    /// <summary>
    /// Depth-first search for a hire id, where 0 means not found. An array returns the first
    /// non-zero result among its items. An object is entered only if its JSON text holds the email,
    /// compared case-insensitively. It then returns its own "id" or "hireId" value, else searches
    /// its values. Scalars and nulls fall to default and give 0. Example:
    /// [{"hireId":42,"user":{"email":"x@y"}}] with "x@y" yields 42 from the outer object before its
    /// inner object is checked.
    /// </summary>
    private static long FindHireId(JsonNode node, string email)
    {
        switch (node)
        {
            case JsonArray array:
                foreach (var item in array)
                {
                    var id = FindHireId(item, email);
                    if (id != 0) return id;
                }
                return 0;
            case JsonObject obj:
                if (obj.ToJsonString().Contains(email, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var (key, value) in obj)
                        if (key.Equals("id", StringComparison.OrdinalIgnoreCase) || key.Equals("hireId", StringComparison.OrdinalIgnoreCase))
                            return value!.GetValue<long>();
                    foreach (var (_, value) in obj)
                    {
                        var id = FindHireId(value, email);
                        if (id != 0) return id;
                    }
                }
                return 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Throws if userinfo answers with a non-success status, so a rejected token fails the test
    /// here rather than at a claim lookup.
    /// </summary>
    private async Task<JsonObject> UserInfo(string accessToken)
    {
        using var http = new HttpClient { BaseAddress = new Uri(fx.Url) };
        var response = await http.SendAsync(Bearer(HttpMethod.Get, "connect/userinfo", accessToken));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>
    /// Used both for the userinfo endpoint and for Ship API calls, so the token goes in the
    /// standard Authorization header.
    /// </summary>
    public static HttpRequestMessage Bearer(HttpMethod method, string url, string token) =>
        new(method, url) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
}
