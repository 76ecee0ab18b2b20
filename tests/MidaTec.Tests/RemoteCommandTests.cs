/*
 * Hosts 013's Startup in the test process through WebApplicationFactory, with in-memory
 * configuration that points its LinkClientAddress at 027's API and its LinkTransferAddress at a
 * 009 process. A remote query is pushed to 027's live link, and the answer is read from what the
 * cloud received for the email-command-response topic.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LanvoTec.Client.API.Tests;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MidaTec.Tests;

/// <summary>
/// 013 started through its own Startup on the ship database stand-in (port SHIPDB_PORT, 5433 by
/// default), with 027 as its LanvoTec client and a 009 as its Link Transfer.
/// </summary>
public class RemoteCommandTests(LinkTransferFixture fx) : IClassFixture<LinkTransferFixture>
{
    /// <summary>
    /// Each instance takes the two addresses it is given. The access client addresses are free
    /// ports with nothing behind them.
    /// </summary>
    private class ShipApi(string linkClient, string linkTransfer) : WebApplicationFactory<IxdeTec.Ship.API.Startup>
    {
        /// <summary>The host Program builds, without its logging set-up.</summary>
        protected override IHostBuilder CreateHostBuilder() =>
            Host.CreateDefaultBuilder().ConfigureWebHostDefaults(web => web.UseStartup<IxdeTec.Ship.API.Startup>());

        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder
            // 013's UDP listeners take fixed ports, which another 013 on this machine may hold: the
            // host keeps running without them.
            .ConfigureServices(services => services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore))
            .ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["OracleSettings:Host"] = "127.0.0.1",
                ["OracleSettings:Port"] = Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433",
                ["OracleSettings:SID"] = "shipdb",
                ["OracleSettings:Username"] = "g4vessel",
                ["OracleSettings:Password"] = "g4vessel",
                ["ServiceAddressOptions:LinkClientAddress"] = linkClient,
                ["ServiceAddressOptions:LinkTransferAddress"] = linkTransfer,
                ["ServiceAddressOptions:AccessClientAddress"] = $"http://localhost:{TestRun.FreePort()}",
                ["ServiceAddressOptions:AccessClientGrpcAddress"] = $"http://localhost:{TestRun.FreePort()}",
            }));
    }

    [Fact]
    public async Task Remote_query_answer_goes_through_Link_Transfer_and_a_forbidden_statement_is_refused()
    {
        // The order matters: 009 runs and has carrier A before 013 starts, and the live link is up
        // before anything is pushed.
        using var linkTransfer = await fx.StartLinkTransfer(LinkTransferFixture.NewFolder());
        await fx.SetCarrier(linkTransfer, fx.CarrierA);
        await using var shipApi = new ShipApi(fx.ApiUrl.TrimEnd('/'), linkTransfer.Http.BaseAddress!.ToString().TrimEnd('/'));
        shipApi.StartServer();
        await fx.WaitForLiveLink();

        var select = Guid.NewGuid();
        var update = Guid.NewGuid();
        // The command goes as JSON with Id and Command. The same Id comes back in the answer,
        // which is how Answer matches it.
        async Task Push(Guid id, string command) =>
            await fx.PushLiveLink("IxdeTec.Ship.RemoteCommand.Query", JsonSerializer.Serialize(new { Id = id, Command = command }), "GarratoIxdeTecShipApi.Client");

        // Each received payload's text is itself a JSON answer, and the one with the matching Id
        // is picked.
        JsonNode Answer(JsonArray received, Guid id) =>
            received.Select(p => JsonNode.Parse(p!["text"]!.GetValue<string>())).FirstOrDefault(a => a!["Id"]!.GetValue<Guid>() == id);

        // Pushed again every 5 s until 013's listener has joined 027.
        JsonArray received = null;
        // MinValue makes the first poll push at once. After that the query is pushed again only
        // once five seconds have passed.
        var pushed = DateTime.MinValue;
        await ClientApiFixture.WaitFor(async () =>
        {
            if (DateTime.UtcNow - pushed > TimeSpan.FromSeconds(5))
            {
                pushed = DateTime.UtcNow;
                await Push(select, "SELECT VES_NAME FROM DV_VESSEL WHERE VES_NAME = 'MV Example'");
            }
            received = await fx.Received("email-command-response");
            return Answer(received, select) != null;
        }, 60);
        var answer = Answer(received, select)!;
        Assert.Equal("Succeeded", answer["Status"]!.GetValue<string>());
        Assert.NotEmpty(answer["Response"]!.AsArray());

        // An UPDATE is refused without running it. Response then holds the message as a string,
        // not an array of rows.
        await Push(update, "UPDATE DV_VESSEL SET VESSELNAME = 'X'");
        await ClientApiFixture.WaitFor(async () => Answer(received = await fx.Received("email-command-response"), update) != null);
        answer = Answer(received, update)!;
        Assert.Equal("Failed", answer["Status"]!.GetValue<string>());
        Assert.Equal("Only basic SELECT statements are allowed.", answer["Response"]!.GetValue<string>());
    }
}
