// Stand-in for the cloud's terms and conditions routes of the Network Control client API
// ("nc-client-public-api"), which the ship API (013) calls: GET api/v1/Installation/TermsAndConditions/Revision
// answers the current revision as a JSON string (empty until a run sets terms), GET
// api/v1/Installation/TermsAndConditions the terms themselves, and POST
// api/v1/Installation/TermsAndConditions/User/{userId} takes a user's acceptance. A run sets the terms
// through PUT /stub/termsAndConditions and reads the acceptances, in order, from GET /stub/termsAndConditions/accepted.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Cloud;

public static class TermsAndConditionsRoutes
{
    public record Terms(bool HasTermsAndConditions, string RevisionId, string Content);

    public static void MapTermsAndConditions(this WebApplication app)
    {
        var terms = new Terms(false, string.Empty, string.Empty);
        var accepted = new ConcurrentQueue<JsonObject>();

        var api = app.MapGroup("/api/nc-client-public-api/api/v1/Installation/TermsAndConditions");
        api.MapGet("Revision", () => Results.Json(terms.RevisionId));
        api.MapGet("", () => Results.Json(terms));
        api.MapPost("User/{userId}", (long userId, JsonObject acceptance) =>
        {
            if (acceptance["Revision"] == null) return Results.BadRequest();
            acceptance["UserId"] = userId;
            accepted.Enqueue(acceptance);
            return Results.Ok();
        });

        var stub = app.MapGroup("/stub/termsAndConditions");
        stub.MapPut("", (Terms newTerms) =>
        {
            terms = newTerms with { HasTermsAndConditions = !string.IsNullOrEmpty(newTerms.RevisionId) };
            return Results.Ok();
        });
        stub.MapGet("accepted", () => accepted);
    }
}
