/*
 * Starts the desktop notification process as a generic host that logs to rolling text and JSON
 * files, wires MediatR handlers, the platform HTTP client and the client-notification link, and
 * runs the tray icon as a hosted service. Main first declines to run under LocalSystem. It then
 * moves the working directory to the executable's folder and holds a named mutex, so a second copy
 * in the same session exits at once without starting a host.
 */
using System.Security.Principal;
using LanvoTec.ClientNotification;
using LanvoTec.DesktopNotification.Services;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Serilog;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LanvoTec.DesktopNotification;

public class Program
{
    private const string LogFileName = "LanvoTec-DesktopNotification-.log";
    private const string ServiceName = "GarratoDesktopNotification";
    private const string MutexName = @"Local\GarratoDesktopNotification";

    public static async Task Main(string[] args)
    {
       if (IsRunningAsLocalSystem())
            return;

       // Icon paths elsewhere are built from the current directory, so they resolve under the
       // install folder only after this change.
       Directory.SetCurrentDirectory(GetContentRoot());

       //Not using windows service, but we still want to start only a single instance so that there is only one system tray icon...
       bool createdNew;
       // The Local\ prefix scopes the mutex to the logon session, so each signed-in user can run
       // one copy; the mutex stays owned while the host runs and is released when the using block
       // disposes it.
       using (new Mutex(true, MutexName, out createdNew))
           if (createdNew)
           {
               try
               {
                   var host = CreateHostBuilder();
                   await host.RunConsoleAsync().ConfigureAwait(false);
               }
               catch (Exception e)
               {
                   Console.WriteLine("Host terminated unexpectedly.");
                   Console.WriteLine(e);
               }
           }
   }  

    public static IHostBuilder CreateHostBuilder() => Host.CreateDefaultBuilder()
        .UseLanvoTecLogging(config =>
        {
            config.FileLoggingEnabled = true;
            config.FileLoggingFormat = Path.Combine(GetContentRoot(), "logs", LogFileName);
            config.JsonFileLoggingEnabled = true;
            config.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), Path.Combine("logs", "json"), LogFileName);;
            // Retention period handed to the logging library, in days.
            config.FileLoggingRetainDays = 31;
        })
        .ConfigureServices((context, services) =>
        {
            services.AddPushLogsOnRequestFromServer();
            // Scanning this assembly is what registers LanvoTecMessageHandler for
            // LanvoTecNotification.
            services.AddMediatR(config => config.RegisterServicesFromAssembly(System.Reflection.Assembly.GetExecutingAssembly()));
            services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient =>
            {
                httpClient.BaseAddress = new Uri(context.Configuration["ShipClientUrl"]);
            });
            services.AddClientNotification(options =>
            {
                // Plain string concatenation, so a setting that ends in a slash produces a double
                // slash before clientLink.
                options.LanvoTecUrl = context.Configuration["ShipClientUrl"] + "/clientLink";
                options.ClientName = "LanvoTec.DesktopNotification";
            });
            services.AddSingleton<DesktopNotificationService>();
            services.AddHostedService<SysTrayService>();
        });

    internal static string GetContentRoot()
        => AppContext.BaseDirectory;

    internal static bool IsRunningAsLocalSystem()
    {
        // LocalSystem is a Windows account; elsewhere (Mono on Linux, which has no user SIDs) no
        // process runs as it.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return false;

        WindowsIdentity identity = WindowsIdentity.GetCurrent();

        WindowsPrincipal principal = new WindowsPrincipal(identity);

        return identity.User == new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
    }
}
