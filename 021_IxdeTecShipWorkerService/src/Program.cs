/*
 * Builds and runs a generic host that can run as a Windows service, then starts it from the
 * executable's folder. First it replaces Quartz's SystemTime clocks with a stopwatch-based clock.
 * Only after that are the trigger start times computed from that clock. Service registration wires
 * up MediatR, a dispatcher, Oracle support, four hosted background services, seven Quartz jobs
 * with repeating triggers, typed HTTP clients and shared caches. A second callback configures
 * plain-text and JSON file logging.
 */
using IxdeTec.Client.Shared.Infrastructure;
using IxdeTec.Ship.Common.Domain.Queries;
using IxdeTec.Ship.Common.Mediation;
using IxdeTec.Ship.Common.Oracle;
using IxdeTec.Ship.Worker.Service.BackgroundServices;
using IxdeTec.Ship.Worker.Service.Infrastructure;
using IxdeTec.Ship.Worker.Service.Jobs;
using IxdeTec.Ship.Worker.Service.Services.LinkIntegration;
using LanvoTec.ClientNotification;
using LanvoTec.Handlers;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using MediatR;
using Quartz;
using Quartz.Impl.Matchers;
using System.Diagnostics;
using System.Reflection;

class Program
{
    static async Task Main(string[] args)
    {
        var quartzClockStart = DateTimeOffset.UtcNow;
        var quartzClock = Stopwatch.StartNew();
        // Quartz time becomes the startup instant plus elapsed stopwatch time, so later system
        // clock changes don't move schedules. Example: start at 12:00:00 UTC, then 90 s elapse
        // while the clock is set back; UtcNow still returns 12:01:30.
        SystemTime.UtcNow = () => quartzClockStart + quartzClock.Elapsed;
        // Local time is derived from the overridden UtcNow, so both clocks stay consistent.
        SystemTime.Now = () => SystemTime.UtcNow().ToLocalTime();

        // The ConfigureServices and logging callbacks run while Build executes, before the
        // directory change and before RunAsync.
        var host = LanvoTec.Serilog.SerilogExtensions.UseLanvoTecLogging(Microsoft.Extensions.Hosting.WindowsServiceLifetimeHostBuilderExtensions.UseWindowsService(Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)).ConfigureServices(
            (context, services) =>
            {
                // Stays null when the configuration has no DataDir key.
                Utils.ConfiguredDataDir = context.Configuration["DataDir"];

                Microsoft.Extensions.DependencyInjection.ServiceCollectionExtensions.AddMediatR(services, config =>
                {
                    // The GetDataDirQuery assembly adds the request handlers from the shared
                    // Common library to those of this program.
                    config.RegisterServicesFromAssemblies(typeof(Program).Assembly,
                        typeof(GetDataDirQuery).Assembly,
                        Assembly.GetExecutingAssembly());
                });

                IxdeTec.Ship.Common.Mediation.ServiceCollectionExtensions.AddDispatcher(services,
                    typeof(Program).Assembly);

                IxdeTec.Ship.Common.Oracle.DatabaseExtensions.AddOracleSupport(services, context.Configuration);

                Microsoft.Extensions.DependencyInjection.ServiceCollectionHostedServiceExtensions.AddHostedService<MailStorageCleanupService>(services);

                Microsoft.Extensions.DependencyInjection.ServiceCollectionHostedServiceExtensions.AddHostedService<SmtpBackupCleanupService>(services);

                Microsoft.Extensions.DependencyInjection.ServiceCollectionHostedServiceExtensions.AddHostedService<RoundcubeConfigSwitcherPoller>(services);

                Microsoft.Extensions.DependencyInjection.ServiceCollectionHostedServiceExtensions.AddHostedService<QuotaCsvReportingService>(services);

                Quartz.ServiceCollectionExtensions.AddQuartz(services, opts =>
                {
                    opts.UseSimpleTypeLoader();
                    // Jobs and triggers live only in memory, so after a restart every trigger's
                    // first run is recomputed from the new startup time.
                    opts.UseInMemoryStore();

                    // These identity strings must match the ForJob names used by the triggers
                    // below.
                    opts.AddJob<PopCleanupJob>(o => o.WithIdentity("PopCleanupJob"))
                        .AddJob<SmtpForwardCleanupJob>(o => o.WithIdentity("SmtpForwardCleanupJob"))
                        .AddJob<OracleCleanupJob>(o => o.WithIdentity("OracleCleanupJob"))
                        .AddJob<StorageStatisticsJob>(o => o.WithIdentity("StorageStatisticsJob"))
                        .AddJob<MailSorterJob>(o => o.WithIdentity("MailSorterJob"))
                        .AddJob<DisableRoleAppPasswordJob>(o => o.WithIdentity("DisableRoleAppPasswordJob"))
                        .AddJob<LinkIntegrationJob>(o => o.WithIdentity("LinkIntegrationJob"));

                    // Each daily cleanup job first runs a few minutes after startup, at 5, 6 and 7
                    // minutes, so the three begin a minute apart.
                    opts.AddTrigger(opts => opts.ForJob("PopCleanupJob")
                        .WithIdentity("PopCleanupJob-trigger")
                        .StartAt(SystemTime.UtcNow().AddMinutes(5))
                        .WithSimpleSchedule(x => x.WithIntervalInHours(24).RepeatForever()));

                    opts.AddTrigger(opts => opts.ForJob("SmtpForwardCleanupJob")
                        .WithIdentity("SmtpForwardCleanupJob-trigger")
                        .StartAt(SystemTime.UtcNow().AddMinutes(6))
                        .WithSimpleSchedule(x => x.WithIntervalInHours(24).RepeatForever()));

                    opts.AddTrigger(opts => opts.ForJob("OracleCleanupJob")
                        .WithIdentity("OracleCleanupJob-trigger")
                        .StartAt(SystemTime.UtcNow().AddMinutes(7))
                        .WithSimpleSchedule(x => x.WithIntervalInHours(24).RepeatForever()));

                    opts.AddTrigger(opts => opts.ForJob("StorageStatisticsJob")
                        .WithIdentity("StorageStatisticsJob-trigger")
                        .StartAt(SystemTime.UtcNow().AddMinutes(1))
                        .WithSimpleSchedule(x => x.WithIntervalInHours(6).RepeatForever()));

                    // Runs 10 s after startup and then every 10 s.
                    opts.AddTrigger(opts => opts.ForJob("MailSorterJob")
                        .WithIdentity("MailSorterJob-trigger")
                        .StartAt(SystemTime.UtcNow().AddSeconds(10))
                        .WithSimpleSchedule(x => x.WithIntervalInSeconds(10).RepeatForever()));

                    opts.AddTrigger(opts => opts.ForJob("DisableRoleAppPasswordJob")
                        .WithIdentity("DisableRoleAppPasswordJob-trigger")
                        .StartAt(SystemTime.UtcNow().AddMinutes(1))
                        .WithSimpleSchedule(x => x.WithIntervalInMinutes(30).RepeatForever()));

                    // This start time uses DateTimeOffset.UtcNow instead of SystemTime. That is
                    // nearly identical here because the stopwatch started moments earlier.
                    opts.AddTrigger(opts => opts.ForJob("LinkIntegrationJob")
                        .WithIdentity("LinkIntegrationJob-trigger")
                        .StartAt(DateTimeOffset.UtcNow.AddMinutes(1))
                        .WithSimpleSchedule(x => x
                            .WithInterval(LinkIntegrationJob.ReportInterval)
                            .RepeatForever()));

                    // The failure listener is attached to jobs in every group, not only the ones
                    // registered above.
                    opts.AddJobListener<JobFailureHandler>(GroupMatcher<JobKey>.AnyGroup());

                });

                Quartz.QuartzServiceCollectionExtensions.AddQuartzHostedService(services, q =>
                {
                    // On host shutdown, the scheduler waits for running jobs to finish before
                    // stopping.
                    q.WaitForJobsToComplete = true;
                });

                Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(services, (serviceProvider, httpClient) =>
                {
                    // The address is read when the typed client is created, not at startup.
                    // ClientNotification below uses the same URL.
                    var serviceUrl = context.Configuration["ServiceAddressOptions:LinkClientAddress"] + "/clientLink";

                    httpClient.BaseAddress = new Uri(serviceUrl);
                });

                LanvoTec.ClientNotification.ClientNotificationExtensions.AddClientNotification(services, options =>
                {
                    options.LanvoTecUrl = context.Configuration["ServiceAddressOptions:LinkClientAddress"] + "/clientLink";
                    options.ClientName = "GarratoIxdeTecShip.Worker.Service.Client";
                });

                Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient<IClientPublicApiService, ClientPublicApiService>(services, httpClient =>
                {
                    // Requests through this client may take up to two minutes instead of the
                    // HttpClient default of 100 seconds.
                    httpClient.Timeout = TimeSpan.FromMinutes(2);
                });

                Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddScoped<ILinkWindowsProcessManager, LinkWindowsProcessManager>(services);
                // Singletons, so cached values survive across scoped job executions and are shared
                // by all of them.
                Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<LinkActivationCodeCache>(services);
                Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<ClientPublicApiServerUrlCache>(services);

                Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<AuthHandler>(services);

                Microsoft.Extensions.DependencyInjection.IServiceCollectionExtensions.AddPushLogsOnRequestFromServer(services);
                Microsoft.Extensions.DependencyInjection.OptionsConfigurationServiceCollectionExtensions.Configure<ServiceAddressOptions>(services, context.Configuration.GetSection("ServiceAddressOptions"));
            }), config =>
            {
                // A log path from the registry takes precedence; otherwise logs go to a logs
                // folder under the content root.
                var logDirPath = Utils.GetRegistryLogPath() ?? Path.Combine(Utils.GetContentRoot(), "logs");

                config.FileLoggingEnabled = true;
                config.FileLoggingFormat = Path.Combine(logDirPath, "IxdeTec-Worker-.log");
                // Plain-text log files older than 31 days are removed.
                config.FileLoggingRetainDays = 31;

                config.JsonFileLoggingEnabled = true;
                // JSON logs always go under the content root, even when a registry log path is
                // set.
                config.JsonFileLoggingFormat = Path.Combine(Utils.GetContentRoot(), Path.Combine("logs", "json"), "IxdeTec-Worker-.log");
            }).Build();

        // Runs after Build, so code executed during service registration still sees the process's
        // starting directory.
        Directory.SetCurrentDirectory(GetDirectoryThisProgramIsRunningIn());
        await Microsoft.Extensions.Hosting.HostingAbstractionsHostExtensions.RunAsync(host);
    }
    /// <summary>
    /// Outside a service the current directory is returned unchanged, so the SetCurrentDirectory
    /// call is then a no-op. Under a service it returns the executable's folder, so relative paths
    /// resolve next to the program.
    /// </summary>
    internal static string GetDirectoryThisProgramIsRunningIn()
    {
        if (!Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService())
        {
            return Directory.GetCurrentDirectory();
        }
        else
        {
            // If the process has no main module, codeBase is null and GetDirectoryName returns
            // null, which leads to the exception.
            var codeBase = Process.GetCurrentProcess()?.MainModule?.FileName;
            return Path.GetDirectoryName(codeBase) ?? throw new Exception(
                    "Could not get directory where this service is running");
        }
    }
}
