/*
 * Parses the command line into ApplicationOptions and exits with 1 on a parse error. Otherwise it
 * builds the host, migrates the ConfigContext database and runs until shutdown. The parsed options
 * are kept in a static property so Startup can register them. Whether the process runs as a
 * service decides the content root used for the working directory, configuration and log paths.
 */
using System.Diagnostics;
using CommandLine;
using LanvoTec.Client.API.Extensions;
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Serilog;

namespace LanvoTec.Client.API;

public static class Program
{
    public static ApplicationOptions ApplicationOptions { get; set; } = new();

    private static bool IsService { get; set; }

    public static async Task<int> Main(string[] args)
    {
        return await Parser.Default.ParseArguments<ApplicationOptions>(args)
            .MapResult(Run, _ => Task.FromResult(1));
    }

    private static async Task<int> Run(ApplicationOptions options)
    {
        ApplicationOptions = options;
        // An attached debugger or the console option makes this a console run. IsService must be
        // set before GetContentRoot is first called, because GetContentRoot reads it.
        IsService = !Debugger.IsAttached && !options.IsConsoleApplication;

        Directory.SetCurrentDirectory(GetContentRoot());
        var host = CreateHostBuilder(Array.Empty<string>()).Build();
        await host.MigrateDbContext<ConfigContext>();
        await host.RunAsync();
        return 0;
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .UseContentRoot(GetContentRoot())
            .UseLanvoTecLogging(config =>
            {
                config.FileLoggingEnabled = true;
                config.FileLoggingFormat = Path.Combine(GetContentRoot(), "logs", "LanvoTec-Client-.log");
                // RetrieveLogs reads these back from logs/json under the working directory.
                config.JsonFileLoggingEnabled = true;
                config.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), "logs", "json", "LanvoTec-Client-.log");
            })
            .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());

    public static string GetContentRoot()
    {
        // A service uses its executable's folder. A console run keeps the current folder, so the
        // SetCurrentDirectory call in Run changes nothing then.
        return IsService
            ? Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)
            : Directory.GetCurrentDirectory();
    }
}
