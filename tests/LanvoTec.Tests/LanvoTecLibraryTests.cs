/*
 * Tests the shared library on a host built the way a program builds one. They cover text and JSON
 * file logging, changing the log level at run time through a published notification, log upload on
 * request, version and status reporting, a retry policy, a migration gate on queries and the
 * Swagger UI setup. Most tests point the library's client at a FakeLanvoTecClient and check what
 * it received. Parallel test runs are turned off because the level switch is static and the
 * current directory is shared by the whole process. ItemsContext and ItemsMigration give the gate
 * test a one-table database.
 */
using System.Text.Json.Nodes;
using LanvoTec.DatabaseMigration;
using LanvoTec.Messages;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.ServiceStatus;
using LanvoTec.Utils;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanvoTec.Tests;

public class LanvoTecLibraryTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder for logs and databases.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lanvotec").FullName;
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();

    /// <summary>
    /// Restores the current directory that the log retrieval test changes.
    /// </summary>
    public void Dispose() => Directory.SetCurrentDirectory(_previousDirectory);

    /// <summary>A program's host as 009 or 007 joins the library: logging, log push and the 027 client.</summary>
    private IHost BuildHost(string clientUrl, Action<IServiceCollection> services = null)
    {
        return Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string> { ["Serilog:MinimumLevel:Default"] = "Information" }))
            .UseLanvoTecLogging(cfg =>
            {
                cfg.ConsoleLogEnabled = false;
                cfg.FileLoggingEnabled = true;
                cfg.FileLoggingFormat = Path.Combine(_root, "logs", "test-.log");
                cfg.JsonFileLoggingEnabled = true;
                cfg.JsonFileLoggingFormat = Path.Combine(_root, "logs/json", "test-.log");
            })
            .ConfigureServices(s =>
            {
                s.AddPushLogsOnRequestFromServer();
                s.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(c => c.BaseAddress = new Uri(clientUrl));
                // Optional registrations are added after the library's own.
                services?.Invoke(s);
            })
            .Build();
    }

    /// <summary>
    /// Reads every file in the folder rather than one known file name.
    /// </summary>
    private string AllLogs(string folder) =>
        string.Concat(Directory.GetFiles(Path.Combine(_root, folder)).Select(f => File.ReadAllText(f)));

    [Fact]
    public async Task Logging_WritesTextAndJsonFiles_AndSetLogLevelMessageChangesTheLevel()
    {
        // This URL is never called in this test; the files are read only after the using block has
        // disposed the host.
        using (var host = BuildHost("http://127.0.0.1:1"))
        {
            var logger = host.Services.GetRequiredService<ILogger<LanvoTecLibraryTests>>();
            logger.LogInformation("first {Number}", 1);
            await host.Services.GetRequiredService<IMediator>()
                .Publish(new LanvoTecNotification("ClientAction.SetLogLevel", "{\"logLevel\":\"Warning\"}"));
            Assert.Equal(LogEventLevel.Warning, LanvoTecLoggingConfiguration.LogLevelSwitch.MinimumLevel);
            logger.LogInformation("dropped {Number}", 2);
            logger.LogWarning("kept {Number}", 3);
        }

        var text = AllLogs("logs");
        Assert.Contains("[INF] first 1", text);
        Assert.Contains("[WRN] kept 3", text);
        Assert.DoesNotContain("dropped", text);
        var json = AllLogs("logs/json").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The JSON file holds one event per line, and the first event keeps its message template
        // unrendered.
        Assert.Equal("first {Number}", JsonNode.Parse(json[0])!["MessageTemplate"]!.GetValue<string>());
    }

    [Fact]
    public async Task RetrieveLogsRequest_SendsTheJsonLogsToTheClientLoggingRoute()
    {
        await using var client = new FakeLanvoTecClient();
        using var host = BuildHost(client.Url);
        host.Services.GetRequiredService<ILogger<LanvoTecLibraryTests>>().LogInformation("asked for {Thing}", "logs");
        // The retrieval runs with the temp root as the current directory; Dispose puts the
        // previous one back.
        Directory.SetCurrentDirectory(_root);

        // Starting one hour back with a length of two hours covers the line just logged.
        await host.Services.GetRequiredService<IMediator>().Publish(new LanvoTecRetrieveLogs
        {
            ServiceName = "MidaTec.Client", Start = DateTimeOffset.UtcNow.AddHours(-1), Length = TimeSpan.FromHours(2)
        });

        var sent = await client.WaitFor("/api/dp-client-logging-public-api/v1/clientLogs/publish");
        Assert.Equal("MidaTec.Client", sent["serviceName"]!.GetValue<string>());
        Assert.Contains("asked for", sent["logLines"]![0]!.GetValue<string>());
    }

    [Fact]
    public async Task ReportVersion_PutsTheVersionFile_AndServiceStatusPostsUnderTheServiceName()
    {
        await using var client = new FakeLanvoTecClient();
        var contentRoot = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        // The trailing newline is not part of the reported version, as the assertion on "5.1.2"
        // shows.
        File.WriteAllText(Path.Combine(contentRoot, ".version"), "5.1.2\n");
        using var host = BuildHost(client.Url, s => s
            .AddReportVersionToLanvoTecClient("Link Transfer", contentRoot, typeof(LanvoTecLibraryTests).Assembly)
            .AddServiceStatusReporting<Dictionary<string, int>>("Link Transfer"));
        // Starting the host sends the version report, which WaitFor then polls for.
        await host.StartAsync();

        var info = await client.WaitFor("/service/info/");
        Assert.Equal("5.1.2", info["version"]!.GetValue<string>());
        Assert.Equal("Link Transfer", info["serviceName"]!.GetValue<string>());

        using var scope = host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IServiceStatusService<Dictionary<string, int>>>()
            .ReportServiceStatus(new Dictionary<string, int> { ["Number of sent transfer tasks"] = 4 }, default);
        // Path.Value is unescaped, so the space in the service name matches as written.
        var status = await client.WaitFor("/Service/Status/Link Transfer");
        Assert.Equal(4, status["Number of sent transfer tasks"]!.GetValue<int>());
        await host.StopAsync();
    }

    [Fact]
    public async Task RetryPolicy_RetriesWhatShouldRetryAccepts_UpToMaxAttempts()
    {
        var calls = 0;
        // The predicate retries only messages equal to "again", and with two retry attempts there
        // are at most three calls.
        var policy = new RetryPolicy<InvalidOperationException>("op", null, ex => ex.Message == "again", maxRetryAttempts: 2, backoffSeconds: 0);

        // Worked trace: call 1 gives 1 < 2 and throws "again", so it is retried; call 2 gives 2 <
        // 2, false, so it returns 7.
        Assert.Equal(7, await policy.ExecuteAsync(async _ => ++calls < 2 ? throw new InvalidOperationException("again") : 7, default));
        Assert.Equal(2, calls);

        calls = 0;
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await policy.ExecuteAsync(async _ => { calls++; throw new InvalidOperationException("again"); }, default));
        Assert.Equal(3, calls);

        calls = 0;
        // "stop" fails the predicate, so the first exception is thrown with no retry.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await policy.ExecuteAsync(async _ => { calls++; throw new InvalidOperationException("stop"); }, default));
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task MigrationGate_HoldsAQueryUntilTheMigrationHasRun()
    {
        var database = Path.Combine(_root, "gate.db");
        using var host = Host.CreateDefaultBuilder().ConfigureServices(s => s
            .AddDatabaseMigrationAfterStartup<ItemsContext>(TimeSpan.FromSeconds(1))
            .AddDbContext<ItemsContext>((sp, o) => o.UseSqlite($"Data Source={database}")
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning))
                .AddInterceptors(sp.GetRequiredService<WaitForDatabaseMigrationInterceptor<ItemsContext>>()))).Build();

        using var scope = host.Services.CreateScope();
        var query = scope.ServiceProvider.GetRequiredService<ItemsContext>().Items.CountAsync();
        await Task.Delay(300);
        // The query, started before the host, is still pending because the migration has not run.
        Assert.False(query.IsCompleted);

        await host.StartAsync();
        // Once the host starts, the migration creates the table and the held query completes with
        // 0 rows.
        Assert.Equal(0, await query.WaitAsync(TimeSpan.FromSeconds(30)));
        await host.StopAsync();
    }

    [Fact]
    public async Task Swagger_ServesTheUiWithItsThreeResources()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddControllers();
        builder.Services.AddLanvoTecSwagger(o => o.Title = "Test API");
        await using var app = builder.Build();
        app.UseLanvoTecSwagger();
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        // The UI page is served at the root and links the custom stylesheet and the v1 document.
        var index = await http.GetStringAsync("/");
        Assert.Contains("/swagger-ui/garrato-swagger.css", index);
        Assert.Contains("/swagger/v1/swagger.json", index);
        Assert.Contains(".garrato-header", await http.GetStringAsync("/swagger-ui/garrato-swagger.css"));
        // Checks only the first byte of the served logo.
        Assert.Equal(0x89, (await http.GetByteArrayAsync("/swagger-ui/garrato-logo.png"))[0]);
        Assert.Contains("Test API", await http.GetStringAsync("/swagger/v1/swagger.json"));
    }
}

public class Item
{
    public int Id { get; set; }
}

/// <summary>
/// A minimal context whose only set is Items.
/// </summary>
public class ItemsContext(DbContextOptions<ItemsContext> options) : DbContext(options)
{
    public DbSet<Item> Items => Set<Item>();
}

/// <summary>
/// The attribute ties the migration to ItemsContext so that EF Core finds and applies it; Up
/// creates the Items table with Id as its primary key.
/// </summary>
[DbContext(typeof(ItemsContext))]
[Migration("20260101000000_Items")]
public class ItemsMigration : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.CreateTable("Items", c => new { Id = c.Column<int>() }, constraints: t => t.PrimaryKey("PK_Items", x => x.Id));
}
