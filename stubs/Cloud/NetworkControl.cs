// Stand-in for the cloud's Network Control client API ("nc-client-public-api"), which the ship API (013)
// calls: GET api/v1/Installation/ClientConfiguration answers the installation's Network Control client
// configuration as set through PUT /stub/nc/clientConfiguration (404 until then), and POST
// api/v1/Installation/GatewayState/ConnectionStatus takes gateway connection audit events, kept in
// order and given back by GET /stub/nc/connectionStatus (bearer token of an installation, as every API route).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Cloud;

public static class NetworkControlRoutes
{
    public static void MapNetworkControl(this WebApplication app)
    {
        var clientConfiguration = new ConcurrentDictionary<string, string>();
        var connectionStatus = new ConcurrentQueue<JsonNode>();

        var api = app.MapGroup("/api/nc-client-public-api/api/v1/Installation");
        api.MapGet("ClientConfiguration", () =>
            clientConfiguration.TryGetValue("", out var config) ? Results.Text(config, "application/json") : Results.NotFound());
        api.MapPost("GatewayState/ConnectionStatus", (JsonObject status) =>
        {
            if (status["CarrierVesselId"] == null || status["IsOnline"] == null) return Results.BadRequest();
            connectionStatus.Enqueue(status);
            return Results.Ok();
        });

        var stub = app.MapGroup("/stub/nc");
        stub.MapPut("clientConfiguration", async (HttpRequest r) =>
        {
            clientConfiguration[""] = await new StreamReader(r.Body).ReadToEndAsync();
            return Results.Ok();
        });
        stub.MapGet("connectionStatus", () => connectionStatus);
    }
}
