// Stand-in for Crew.Auth, the crew sign-in issuer whose tokens the identity provider (022) exchanges:
// its discovery document and JWKS under /crewauth. The JWKS is what a run put with
// PUT /stub/crewauth/jwks (the public halves of keys the run signs its own test tokens with).
namespace Cloud;

public static class CrewAuth
{
    public static void MapCrewAuth(this WebApplication app)
    {
        var jwks = "{\"keys\":[]}";
        string Issuer(HttpRequest r) => $"{r.Scheme}://{r.Host}/crewauth";

        app.MapGet("/crewauth/.well-known/openid-configuration", (HttpRequest r) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer(r),
            ["jwks_uri"] = Issuer(r) + "/.well-known/jwks",
        }));
        app.MapGet("/crewauth/.well-known/jwks", () => Results.Text(jwks, "application/json"));
        app.MapPut("/stub/crewauth/jwks", async (HttpRequest r) =>
        {
            jwks = await new StreamReader(r.Body).ReadToEndAsync();
            return Results.Ok();
        });
    }
}
