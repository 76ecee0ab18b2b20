/*
 * Tests the client registration extensions against a real gRPC service on loopback.
 * KestrelPortServer hosts a KestrelPort service that always replies with the same port and records
 * every server name it is asked about. The first test shows that gRPC and HTTP clients take their
 * addresses from ServiceAddressOptions configured after the clients are registered. The second
 * starts a web host listening on port 0 and polls until it answers on the port that the service
 * replied with.
 */
using System.Collections.Concurrent;
using System.Net;
using Grpc.Core;
using IxdeTec.Client.KestrelPort;
using IxdeTec.Client.Shared.Configuration;
using IxdeTec.Client.Shared.Extensions;
using IxdeTec.Client.Shared.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using static IxdeTec.Client.KestrelPort.KestrelPort;

namespace IxdeTec.Client.Tests;

/// <summary>A KestrelPort service on loopback that answers one port and notes the names asked for.</summary>
public class KestrelPortServer : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, so Address is only valid after the fixture has started.
    /// </summary>
    private WebApplication _app;
    /// <summary>
    /// Fixed for the fixture's lifetime, so every reply carries the same port.
    /// </summary>
    public int AnsweredPort { get; } = TestRun.FreePort();
    public ConcurrentQueue<string> AskedNames { get; } = new();
    public string Address => _app.Urls.First();

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system choose a port, and Address reads back the one actually
        // bound. HTTP/2 only is set because gRPC over plain-text HTTP needs it.
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0, l => l.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        // Registering this instance as a singleton lets FixedKestrelPort receive it through its
        // constructor.
        builder.Services.AddSingleton(this);
        _app = builder.Build();
        _app.MapGrpcService<FixedKestrelPort>();
        await _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    private class FixedKestrelPort(KestrelPortServer server) : KestrelPortBase
    {
        public override Task<GetKestrelPortReply> GetKestrelPort(GetKestrelPortRequest request, ServerCallContext context)
        {
            // The name is recorded before replying, so a caller that got a reply has already been
            // counted in AskedNames.
            server.AskedNames.Enqueue(request.ServerName);
            return Task.FromResult(new GetKestrelPortReply { Port = server.AnsweredPort });
        }
    }
}

public class ServiceCollectionExtensionsTests(KestrelPortServer server) : IClassFixture<KestrelPortServer>
{
    public interface IProbe { Uri BaseAddress { get; } }
    public class Probe(HttpClient client) : IProbe { public Uri BaseAddress => client.BaseAddress; }

    [Fact]
    public async Task Clients_take_their_address_from_the_named_entry_set_after_registration()
    {
        var services = new ServiceCollection();
        // The Configure call comes after both client registrations, so a passing test means each
        // address is read from the options when the client is resolved, not when it is registered.
        services.ConfigureGrpcClient<KestrelPortClient>("ShipApiGrpcAddress")
            .ConfigureHttpClient<IProbe, Probe>("AccessClientAddress")
            .Configure<ServiceAddressOptions>(o =>
            {
                o.ShipApiGrpcAddress = server.Address;
                o.AccessClientGrpcAddress = "http://127.0.0.1:1";
                o.AccessClientAddress = "http://127.0.0.1:5999/access/";
            });
        await using var provider = services.BuildServiceProvider();

        var reply = await provider.GetRequiredService<KestrelPortClient>()
            .GetKestrelPortAsync(new GetKestrelPortRequest { ServerName = "VES_TEST" });

        Assert.Equal(server.AnsweredPort, reply.Port);
        // The HTTP client's BaseAddress comes from the AccessClientAddress entry, with its path
        // kept.
        Assert.Equal(new Uri("http://127.0.0.1:5999/access/"), provider.GetRequiredService<IProbe>().BaseAddress);
    }

    [Fact]
    public async Task Kestrel_moves_to_the_port_the_ship_api_answers()
    {
        // Set up as the SMTP server (001) does: the listen URL starts at port 0 and Kestrel reloads it.
        using var host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(config => config.Add(new CustomConfigurationSource(
                new Dictionary<string, string> { { "Kestrel:Endpoints:KestrelListenUrl:Url", "http://127.0.0.1:0" } })))
            .ConfigureWebHostDefaults(builder =>
            {
                // Passing true for reloadOnChange lets Kestrel rebind its endpoints when the
                // Kestrel configuration section changes after startup.
                builder.ConfigureKestrel((context, options) =>
                    options.Configure(context.Configuration.GetSection("Kestrel"), true));
                builder.Configure(app => app.Run(context => context.Response.WriteAsync("up")));
            })
            .ConfigureServices(services => services
                .ConfigureGrpcClient<KestrelPortClient>("ShipApiGrpcAddress")
                .Configure<ServiceAddressOptions>(o => o.ShipApiGrpcAddress = server.Address)
                .AddHostedServiceForKestrelPortUpdate("VES_SMTPPORT"))
            .Build();
        await host.StartAsync();

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        string body = null;
        // Polls up to 60 times, waiting 250 ms after each failed connection, with each request
        // limited to 2 seconds, until the app answers on the port the service replied with.
        for (var i = 0; i < 60 && body == null; i++)
        {
            try { body = await http.GetStringAsync($"http://127.0.0.1:{server.AnsweredPort}/"); }
            catch (HttpRequestException) { await Task.Delay(250); }
        }
        await host.StopAsync();

        Assert.Equal("up", body);
        // The hosted service must have asked the service about the server name it was given.
        Assert.Contains("VES_SMTPPORT", server.AskedNames);
    }
}
