using IxdeTec.Ship.API;
using IxdeTec.Ship.API.Background;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BranoLin.Client.Worker.Service.Tests;

/// <summary>
/// 013 (the ship API) started in-process through its own Startup on a free h2c port, on the ship
/// database stand-in (port SHIPDB_PORT, 5433 by default) through the Oracle stand-in.
/// </summary>
public sealed class ShipApi(string grpcUrl, string linkClientAddress) : WebApplicationFactory<Startup>
{
    public string GrpcUrl => grpcUrl;

    public static ShipApi Start(string linkClientAddress)
    {
        // 013's Swagger reads the XML documentation beside the entry assembly, which is the test host here
        var entry = System.Reflection.Assembly.GetEntryAssembly()!.Location;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "IxdeTec.Ship.API.xml"), Path.ChangeExtension(entry, "xml"), true);
        var api = new ShipApi($"http://localhost:{TestRun.FreePort()}", linkClientAddress);
        api.UseKestrel();
        api.StartServer();
        return api;
    }

    protected override IHostBuilder CreateHostBuilder() =>
        Host.CreateDefaultBuilder().ConfigureWebHostDefaults(web => web.UseStartup<Startup>());

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        // The service manager's UDP listener takes a fixed port that another ship API on this machine (or
        // another test) may hold; the Account service needs none of it, so this host leaves it out, and a
        // background worker that fails ends alone instead of stopping the host.
        builder.ConfigureTestServices(services =>
            {
                services.Remove(services.Single(d => d.ServiceType == typeof(IHostedService) && d.ImplementationType == typeof(ServiceManagerUdpWorker)));
                services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);
            })
        // only these settings, as 013's Program sets its own sources
        .ConfigureAppConfiguration(config => { config.Sources.Clear(); config.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Kestrel:Endpoints:Grpc:Url"] = grpcUrl,
            ["Kestrel:Endpoints:Grpc:Protocols"] = "Http2",
            ["OracleSettings:Host"] = "127.0.0.1",
            ["OracleSettings:Port"] = Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433",
            ["OracleSettings:SID"] = "shipdb",
            ["OracleSettings:Username"] = "g4vessel",
            ["OracleSettings:Password"] = "g4vessel",
            ["ServiceAddressOptions:LinkClientAddress"] = linkClientAddress,
            ["ServiceAddressOptions:AccessClientAddress"] = $"http://localhost:{TestRun.FreePort()}",
        }); });
}
