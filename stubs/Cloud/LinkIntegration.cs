// Stand-in for the cloud's Link integration routes of the client public API, which the ship worker
// (021) calls: POST v1/ActivationCode {vesselId, serialId} issues a one-time activation code that
// the unattended installation route (v1/UnattendedInstallation/:Activate) then takes, naming the
// installation after the vessel; a request without a vessel serial is refused. POST
// v1/LinkIntegration (bearer token of an installation) and v1/LinkIntegration/Failure
// {vesselId, serialId, errorText} take the ship's reports, which /stub/requests gives back.
using System.Text.Json.Nodes;

namespace Cloud;

public static class LinkIntegrationRoutes
{
    public static void MapLinkIntegration(this WebApplication app, CloudState state)
    {
        var api = app.MapGroup("/api/dp-client-public-api/v1");
        api.MapPost("ActivationCode", (JsonObject request) =>
        {
            var serial = (request["serialId"] ?? request["SerialId"])?.ToString();
            if (string.IsNullOrEmpty(serial))
                return Results.Problem(statusCode: 400, title: "Unknown vessel", detail: "No vessel serial given");

            var code = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
            state.ActivationCodes[code] = "Vessel " + serial;
            return Results.Json(new { activationCode = code });
        });
        api.MapPost("LinkIntegration", (JsonObject report, HttpRequest r) =>
            state.Installations.ContainsKey(state.IdentityOf(r)) && report["status"] != null ? Results.Ok() : Results.BadRequest());
        api.MapPost("LinkIntegration/Failure", (JsonObject report) =>
            string.IsNullOrEmpty(report["errorText"]?.ToString()) ? Results.BadRequest() : Results.Ok());
    }
}
