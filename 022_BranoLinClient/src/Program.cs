using LanvoTec.Serilog;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace BranoLin.Client;

/// <summary>
/// Runs as a Windows service, or in a console elsewhere (the service helpers do nothing off
/// Windows). Kestrel's endpoints (pages/OIDC and h2c gRPC) come from appsettings.json.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // A service starts in the system folder; the database and logs belong beside the program.
        if (WindowsServiceHelpers.IsWindowsService())
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }

        CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .UseLanvoTecLogging(config =>
            {
                config.FileLoggingEnabled = true;
                config.FileLoggingFormat = Path.Combine("logs", "Access-Client-.log");
                config.JsonFileLoggingEnabled = true;
                config.JsonFileLoggingFormat = Path.Combine("logs", "json", "Access-Client-.log");
                config.NamespaceFilters.Add("Grpc", Serilog.Events.LogEventLevel.Information);
                config.NamespaceFilters.Add("Quartz", Serilog.Events.LogEventLevel.Information);
            })
            .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());
}
