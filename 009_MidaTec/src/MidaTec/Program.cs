/*
 * Starts one generic host, run through RunServiceAsync unless a debugger is attached or --console
 * is given, in which case it runs as a console app. The host combines file and JSON logging under
 * the content root, the MediatR, client-notification and HTTP client registrations, the hosted
 * background services, and a local web server for controllers. The working directory is set to the
 * content root before the host is built, so relative paths used elsewhere, such as the journals
 * folder in TaskContainer, resolve next to the executable in service mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LanvoTec.ClientNotification;
using LanvoTec.RunAsService;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.ServiceStatus;
using LanvoTec.Utils;
using LinkTransfer.ServiceStatusReporting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace MidaTec;

public class Program
{
    private const string _logFileName = "Link-Transfer-.log";

    private static bool IsService {get; set;}
    public static async Task Main(string[] args)
    {
        // IsService must be set first, because GetContentRoot and the logging setup both read it.
        IsService = !Debugger.IsAttached && !args.Contains("--console");

        System.IO.Directory.SetCurrentDirectory(GetContentRoot());

        try
        {
            var builder = CreateHostBuilder();
            if (IsService)
            {
                await builder.RunServiceAsync(ServiceInfoHelper.GetServiceInfo("MidaTec", Assembly.GetExecutingAssembly()));
            }
            else { await builder.RunConsoleAsync(); }
        }
        catch (Exception e)
        {
            // Any exception from building or running the host lands here and is only written to
            // the console, after which Main returns normally.
            Console.WriteLine("Host terminated unexpectedly.");
            Console.WriteLine(e);
        }
    }
    private static IHostBuilder CreateHostBuilder() =>
        Host.CreateDefaultBuilder()
            .UseLanvoTecLogging(cfg =>
            {
                cfg.FileLoggingEnabled = true;
                // Logs go under <content root>/logs using the _logFileName pattern and are kept
                // for 31 days, with JSON copies under logs/json.
                cfg.FileLoggingFormat = Path.Combine(GetContentRoot(), "logs", _logFileName);
                cfg.FileLoggingRetainDays = 31;
                cfg.JsonFileLoggingEnabled = true;
                cfg.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), "logs/json", _logFileName);
                if (!IsService)
                {
                    // Console logging is only enabled outside service mode.
                    cfg.ConsoleLogEnabled = true;
                }

            })
            .ConfigureServices((hostContext, services) =>
            {
                Console.WriteLine("Hello world from Program");
                services.AddPushLogsOnRequestFromServer();
                services.AddMediatR(config => config.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly()));
                services.AddClientNotification(options =>
                {
                    options.ClientName = "MidaTec.Client";
                    // ShipClientUrl feeds both the notification endpoint, with /clientLink
                    // appended, and the HTTP client base address.
                    options.LanvoTecUrl = hostContext.Configuration["ShipClientUrl"] + "/clientLink";
                });
                services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient => 
                    httpClient.BaseAddress = new Uri(hostContext.Configuration["ShipClientUrl"]));
                // The hosted-service registration resolves the LinkTransfer singleton, so the
                // running background service and any other consumer share one instance.
                services.AddHostedService<LinkTransfer>(serviceProvider => serviceProvider.GetService<LinkTransfer>()!);
                services.AddHostedService<CleanupService>();
                services.AddSingleton<LinkTransfer>();
                // TaskContainer's constructor replays the journals folder synchronously, so that
                // work happens when the container is first resolved.
                services.AddSingleton<TaskContainer>();
                services.AddServiceStatusReporting<ServiceStatusReport>("Link Transfer");
                services.AddSingleton<ServiceStatus>();
                services.AddHostedService<ServiceStatusHostedService>();
            })
            .ConfigureWebHostDefaults(webBuilder =>
            {
                // The web server listens only on localhost port 5004 and maps requests to
                // controllers.
                webBuilder.UseUrls("http://localhost:5004");
                webBuilder.ConfigureServices(services =>
                {
                    services.AddControllers();
                }).Configure(app =>
                {
                    app.UseRouting();
                    app.UseEndpoints(endpoints => endpoints.MapControllers());
                });
            });
    
    internal static string GetContentRoot()
    {
        // In service mode the root is the folder of the running executable. Otherwise it is the
        // existing current directory, so in console mode SetCurrentDirectory in Main leaves it
        // unchanged.
        return IsService
            ? Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName)
              ?? throw new InvalidOperationException("Content root cannot be null")
            : Directory.GetCurrentDirectory();
    }
}
