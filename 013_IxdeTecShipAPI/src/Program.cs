/*
 * Parses command-line options, picks service or console mode, then builds and runs a generic host
 * that serves through Kestrel with the Startup class. The mode is kept in a static property read
 * by GetContentRoot, so it must be set before any content-root lookup. Any failure while building
 * or running the host ends the process with exit code 1.
 */
using CommandLine;
using CommandLine.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using LanvoTec.Serilog;
using Serilog.Events;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IxdeTec.Ship.API;

public static class Program
{
    public static async Task<Int32> Main(String[] args)
    {
        // A parse failure, including a help or version request, maps to exit code 1 without
        // starting the host.
        return await Parser.Default.ParseArguments<ApplicationOptions>(args)
            .MapResult(o => Run(o), errors => Task.FromResult(1));
    }

    private static Boolean IsService { get; set; }

    private static async Task<Int32> Run(ApplicationOptions o)
    {
        // An attached debugger or the console flag forces console mode; otherwise the process runs
        // as a service.
        IsService = !Debugger.IsAttached && !o.IsConsoleApplication;

        try
        {
            // As a service, relative paths then resolve against the executable's folder; in
            // console mode the current directory is kept.
            Directory.SetCurrentDirectory(GetContentRoot());
            await CreateHostBuilder()
                .Build()
                .RunAsync();

            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }

    private static IHostBuilder CreateHostBuilder()
    {
        return Host.CreateDefaultBuilder()
                   .UseWindowsService()
                   .UseContentRoot(GetContentRoot())
                   .ConfigureAppConfiguration((context, config) =>
                   {
                       // Dropping the default sources means environment variables and command-line
                       // arguments are not read as configuration.
                       config.Sources.Clear();
                       config.AddJsonFile("appsettings.json", true, true);
                       // Added after the base file, so its values override; both files are
                       // optional and reload on change.
                       config.AddJsonFile("appsettings.Development.json", true, true);
                   })
                   .UseLanvoTecLogging(config =>
                   {
                       String defaultLogDirectory = Path.Combine(GetContentRoot(), "logs");
                       String registryLogPath = GetRegistryLogPath();
                       // A registry value, when present, replaces the local logs folder, but only
                       // for the plain-text log.
                       String logDirectory = registryLogPath ?? defaultLogDirectory;

                       // Configure regular file logging
                       config.FileLoggingEnabled = true;
                       config.FileLoggingFormat = Path.Combine(logDirectory, "IxdeTec-API-.log");
                       config.FileLoggingRetainDays = 31;

                       // Configure JSON file logging
                       config.JsonFileLoggingEnabled = true;
                       // JSON logs always stay under the content root, whatever the registry says.
                       config.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), Path.Combine("logs", "json"), "IxdeTec-API-.log");

                       config.NamespaceFilters.Add("Grpc", LogEventLevel.Fatal);
                   })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseKestrel()
                              .UseStartup<Startup>();
                });
    }

    public static string GetContentRoot()
    {
        if (IsService)
        {
            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }
        
        return Directory.GetCurrentDirectory();
    }

    private static String? GetRegistryLogPath()
    {
        Boolean IsWindows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        // Without Windows there is no registry, so the local logs folder is used.
        if (!IsWindows) return null;

        Object? registryLogPath = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARRATO\\DGS\\", "LogDir", null);
        return registryLogPath?.ToString();
    }
}
