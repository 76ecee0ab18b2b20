using System.Data.Common;
using System.Net.Http.Json;
using System.Reflection;
using IxdeTec.Ship.API;
using IxdeTec.Ship.API.Background;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace IxdeTec.Ship.API.Tests;

[CollectionDefinition(nameof(ShipJobsCollection))]
public class ShipJobsCollection : ICollectionFixture<ShipJobsFixture>;

/// <summary>
/// 013 started through its own Program and Startup (in-process) on the ship database that
/// stubs/ShipDatabase/start.sh serves (port SHIPDB_PORT, 5433 by default), with a data folder of
/// its own; clients sign in through Authentication/Login as the seeded users.
/// </summary>
public class ShipJobsFixture : WebApplicationFactory<Startup>
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("ship-api-").FullName;

    public ShipJobsFixture()
    {
        // Swagger reads the XML documentation beside the entry assembly, which is the test host here.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "IxdeTec.Ship.API.xml"),
            Path.ChangeExtension(Assembly.GetEntryAssembly()!.Location, "xml"), true);
    }

    /// <summary>Program's own host builder (appsettings.json, logging, Kestrel, Startup).</summary>
    protected override IHostBuilder CreateHostBuilder() =>
        (IHostBuilder)typeof(Program).GetMethod("CreateHostBuilder", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The service manager's UDP port (4592) is fixed in code; another ship API here may hold it.
        builder.ConfigureServices(services => services.Remove(services.Single(s => s.ImplementationType == typeof(ServiceManagerUdpWorker))));
        builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["OracleSettings:Host"] = "127.0.0.1",
            ["OracleSettings:Port"] = Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433",
            ["OracleSettings:SID"] = "shipdb",
            ["OracleSettings:Username"] = "g4vessel",
            ["OracleSettings:Password"] = "g4vessel",
            ["DataDir"] = DataDir,
            // No 027, identity provider or Link Transfer here: the jobs below reach none of them.
            ["ServiceAddressOptions:LinkClientAddress"] = "http://localhost:1",
            ["ServiceAddressOptions:AccessClientAddress"] = "http://localhost:1",
            ["ServiceAddressOptions:AccessClientGrpcAddress"] = "http://localhost:1",
            ["ServiceAddressOptions:LinkTransferAddress"] = "http://localhost:1",
        }));
    }

    /// <summary>A client signed in as the seeded user (password as seed.sql gives it).</summary>
    public async Task<HttpClient> SignIn(string email, string password)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/v1/Authentication/Login", new { Username = email, Password = password });
        response.EnsureSuccessStatusCode();
        return client;
    }

    public Task<HttpClient> Admin() => SignIn("admin@ship.example", "Admin123!");
    public Task<HttpClient> Captain() => SignIn("captain@ship.example", "Captain123!");
    public Task<HttpClient> Crew() => SignIn("crew@ship.example", "Crew123!");

    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>A connection to the ship database, as the handlers open it.</summary>
    public DbConnection Database()
    {
        var scope = Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<DbConnection>();
    }
}
