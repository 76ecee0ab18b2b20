// Stand-in for the ship's service manager, which runs the manual connects and exports that the
// ship API (013) hands it: 028's ManualConnectHandler posts the ManualConnect command as JSON to
// /ManualConnect and reads JsonResponse {_retVal}. This stand-in makes no connection: it answers
// from the request (a connect needs its carrier, an export its carrier and mails, an LCR connect
// picks its own) and keeps what it was sent for GET /stub/requests.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var requests = new ConcurrentQueue<JsonObject>();

app.MapPost("/ManualConnect", (JsonObject request) =>
{
    requests.Enqueue(request);
    var carrierVesselId = request["carrierVesselId"]?.GetValue<long>() ?? 0;
    var mailIds = request["mailIds"] as JsonArray;
    // Method: 0 Connect, 1 ConnectFilterLcr, 2 Export (028's Dtos.ManualConnect.Method).
    var taken = (request["method"]?.GetValue<int>() ?? -1) switch
    {
        0 => carrierVesselId > 0 && !string.IsNullOrEmpty(request["carrierName"]?.GetValue<string>()),
        1 => true,
        2 => carrierVesselId > 0 && mailIds is { Count: > 0 },
        _ => false
    };
    return Results.Json(new JsonObject { ["_retVal"] = taken });
});

app.MapGet("/stub/requests", () => Results.Json(requests.ToArray()));

app.Run();
