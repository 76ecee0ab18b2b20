// Stand-in for the cloud platform that the LanvoTec client (027) talks to: OIDC discovery and a
// password-grant token endpoint, the client API v1 routes, the LiveLink SignalR hub, and the
// client-logging upload. It answers from what it was sent and from CloudState; the /stub routes
// let a run set that state (installations, activation codes, config, carriers, orders) and push a
// LiveLink notification. Not the real platform: no signing keys, opaque tokens, one process.
using System.Text;
using System.Text.Json.Nodes;
using Cloud;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<CloudState>();
builder.Services.AddSingleton<IUserIdProvider, InstallationUserIdProvider>();
// 027 sends a keep-alive every 1.5 minutes: keep a client twice that long after its last message.
builder.Services.AddSignalR(o => o.ClientTimeoutInterval = TimeSpan.FromMinutes(3)).AddMessagePackProtocol();
builder.Services.AddRequestDecompression();
builder.AddTransmission();

var app = builder.Build();
var state = app.Services.GetRequiredService<CloudState>();
app.UseRequestDecompression();
app.UseWebSockets();

// Records every call to the platform's API routes, and refuses the bearer-protected ones
// (client API, logging, LiveLink) without a token of an active installation.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    if (!path.StartsWith("/api/"))
    {
        await next();
        return;
    }

    context.Request.EnableBuffering();
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    context.Request.Body.Position = 0;
    var identity = state.IdentityOf(context.Request);
    state.Requests.Enqueue(new ReceivedRequest(context.Request.Method, path, identity, body, DateTimeOffset.UtcNow));

    var open = path.EndsWith("/v1/Health", StringComparison.OrdinalIgnoreCase)
               || path.Contains("/v1/UnattendedInstallation/", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith("/v1/ActivationCode", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith("/v1/LinkIntegration/Failure", StringComparison.OrdinalIgnoreCase);
    if (identity == null && !open)
    {
        context.Response.StatusCode = 401;
        return;
    }

    await next();
});

string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}/";
CloudInstallation Caller(HttpContext c) => state.Installations[state.IdentityOf(c.Request)];

// ---- identity server ----
app.MapGet("/auth/.well-known/openid-configuration", (HttpRequest r) => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = BaseUrl(r) + "auth",
    ["token_endpoint"] = BaseUrl(r) + "auth/connect/token",
    ["jwks_uri"] = BaseUrl(r) + "auth/.well-known/jwks",
    ["grant_types_supported"] = new[] { "password" },
    ["scopes_supported"] = new[] { "installation" },
}));
app.MapGet("/auth/.well-known/jwks", () => Results.Json(new { keys = Array.Empty<object>() }));
app.MapPost("/auth/connect/token", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    IResult Error(string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: 400);

    if (form["grant_type"] != "password") return Error("unsupported_grant_type", "only the password grant is served");
    if (!state.Installations.TryGetValue(form["username"].ToString(), out var installation) || installation.Password != form["password"])
        return Error("invalid_grant", "invalid_username_or_password");
    if (!installation.Active) return Error("invalid_grant", "installation_inactive");

    var token = Guid.NewGuid().ToString("N");
    state.Tokens[token] = installation.Identity;
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600, scope = form["scope"].ToString() });
});

// ---- client API ----
var api = app.MapGroup("/api/dp-client-public-api/v1");
api.MapGet("Health", (HttpResponse response) =>
{
    response.Headers["X-Correlation-ID"] = Guid.NewGuid().ToString();
    return Results.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes("garrato_secret")));
});
api.MapGet("Config/{serviceName}", (string serviceName) =>
    state.Configs.TryGetValue(serviceName, out var config) ? Results.Text(config) : Results.NotFound());
api.MapPost("serviceVersionOrder", (HttpContext c) =>
    Caller(c).Orders.TryDequeue(out var order) ? Results.Json(order) : Results.Ok());
api.MapPut("serviceVersionOrder/{id:guid}", () => Results.Ok());
api.MapPost("serviceInfo/service", () => Results.Ok());
api.MapDelete("serviceInfo/service/{serviceName}", () => Results.Ok());
api.MapPost("serviceInfo/os", () => Results.Ok());
api.MapPost("installationinfo/publickey", () => Results.Ok());
api.MapPost("installationinfo/RotatingPublicKey", () => Results.Ok());
api.MapPost("CarrierDetectionReport", () => Results.Ok());
api.MapGet("installationInfo", (HttpContext c) =>
{
    var installation = Caller(c);
    return Results.Json(new { installation.InstallationId, CarrierDetectionInfo = installation.Carriers });
});
api.MapPut("UnattendedInstallation/:Activate", (JsonObject request) =>
{
    var code = request["ActivationCode"]?.ToString() ?? request["activationCode"]?.ToString();
    if (code == null || !state.ActivationCodes.TryRemove(code, out var name))
        return Results.Problem(statusCode: 400, title: "Activation failed", detail: "Unknown or used activation code");

    var installation = new CloudInstallation
    {
        Identity = Guid.NewGuid().ToString(),
        Password = (request["Password"] ?? request["password"])?.ToString(),
        Name = name ?? (request["InstallationName"] ?? request["installationName"])?.ToString(),
    };
    state.Installations[installation.Identity] = installation;
    return Results.Json(new { installation.InstallationId, Username = installation.Identity, installation.Name });
});

app.MapLinkIntegration(state);

// ---- client logging ----
app.MapPost("/api/dp-client-logging-public-api/v1/clientLogs/publish", () => Results.Ok());

// ---- LiveLink ----
app.MapHub<LiveLinkHub>("/api/livelink/LiveLink");

// ---- stand-in control ----
var stub = app.MapGroup("/stub");
stub.MapPost("installations", (CloudInstallation installation) =>
{
    state.Installations[installation.Identity] = installation;
    return Results.Json(installation);
});
stub.MapPost("installations/{identity}/deactivate", (string identity) =>
{
    if (!state.Installations.TryGetValue(identity, out var installation)) return Results.NotFound();
    installation.Active = false;
    return Results.Ok();
});
stub.MapPost("activationCodes/{code}", (string code, string name) =>
{
    state.ActivationCodes[code] = name;
    return Results.Ok();
});
stub.MapPut("config/{serviceName}", async (string serviceName, HttpRequest r) =>
{
    state.Configs[serviceName] = await new StreamReader(r.Body).ReadToEndAsync();
    return Results.Ok();
});
stub.MapPut("installations/{identity}/carriers", (string identity, JsonObject carrier) =>
{
    if (!state.Installations.TryGetValue(identity, out var installation)) return Results.NotFound();
    installation.Carriers[Guid.Parse(carrier["Id"]!.ToString())] = carrier;
    return Results.Ok();
});
stub.MapPost("installations/{identity}/orders", (string identity, JsonObject order) =>
{
    if (!state.Installations.TryGetValue(identity, out var installation)) return Results.NotFound();
    installation.Orders.Enqueue(order);
    return Results.Ok();
});
// Pushes Notify to every LiveLink connection, or only to one installation's when identity is given.
stub.MapPost("livelink/notify", async (NotifyDto dto, string identity, IHubContext<LiveLinkHub> hub) =>
{
    var clients = identity == null ? hub.Clients.All : hub.Clients.User(identity);
    await clients.SendAsync("Notify", dto);
    return Results.Json(new { connections = state.LiveLinkConnections });
});
stub.MapGet("livelink/connections", () => state.LiveLinkConnections);
stub.MapGet("requests", (string path) =>
    state.Requests.Where(x => path == null || x.Path.Contains(path, StringComparison.OrdinalIgnoreCase)));

app.MapLinkTransfer(state);
app.MapTransmission(state);
app.MapNetworkControl();
app.MapTermsAndConditions();
app.MapCrewAuth();
app.Run();

/// <summary>LiveLink users are installations, named by the identity behind their token.</summary>
class InstallationUserIdProvider(CloudState state) : IUserIdProvider
{
    public string GetUserId(HubConnectionContext connection) => state.IdentityOf(connection.GetHttpContext()!.Request);
}

public partial class Program;
