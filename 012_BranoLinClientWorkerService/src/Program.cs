/*
 * Builds and runs a generic host as a Windows service that registers a gRPC account client, a
 * SQLite EF Core context that is migrated after startup, three Quartz jobs on repeating schedules,
 * an HTTP client, client notifications, MediatR handlers and file logging. Each job's interval
 * comes from a configuration section named after the job type plus "Options", with a default when
 * that section is absent. After the host is built, the working directory is set to the program
 * directory so that relative paths such as the SQLite file resolve there. Run then blocks until
 * the host shuts down.
 */
using System.Diagnostics;
using System.Reflection;
using static Access.Client.Shared.Account;
using IxdeTec.Client.Shared.Extensions;
using IxdeTec.Client.Shared.Infrastructure;
using LanvoTec.ClientNotification;
using LanvoTec.DatabaseMigration;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using BranoLin.Client.Common.Configuration;
using BranoLin.Client.Common.Services;
using BranoLin.Client.Worker.Service;
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Db.Interceptors;
using BranoLin.Client.Worker.Service.Jobs;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Quartz;

var builder = Host.CreateDefaultBuilder(args);

#pragma warning disable IDE0058
builder.UseWindowsService().ConfigureServices(
        (context, services) =>
        {
            services.AddGrpc();
            services.ConfigureGrpcClient<AccountClient>("ShipApiGrpcAddress")
                .Configure<ServiceAddressOptions>(context.Configuration.GetSection("ServiceAddressOptions"));
            services.AddGrpcClient<AccountClient>(options =>
                {
                    // Raises the channel's receive size limit to the shared constant, so account
                    // responses larger than the default limit can be received.
                    options.ChannelOptionsActions.Add(channel => { channel.MaxReceiveMessageSize = ServiceConstants.AccountClientMaxReceiveMessageSize; });
                });

            services.AddDatabaseMigrationAfterStartup<BranoLinProvisioningContext>();

            services.AddDbContext<BranoLinProvisioningContext>(
                    (sp, options) =>
                    {
                        // Sensitive data and detailed errors are enabled only while a debugger is
                        // attached, so a normal service run keeps parameter values out of the
                        // logs.
                        if (Debugger.IsAttached)
                        {
                            options.EnableSensitiveDataLogging();
                            options.EnableDetailedErrors();
                        }

                        options.UseSqlite($"Data Source={ServiceConstants.DatabaseName}");
                        // The migration interceptor is resolved from the container, and
                        // GetRequiredService throws if it is not registered there.
                        options.AddInterceptors(new AuditableEntitySaveChangesInterceptor(), sp.GetRequiredService<WaitForDatabaseMigrationInterceptor<BranoLinProvisioningContext>>());
                    })
                .AddQuartz(options =>
                {
                    options.UseSimpleTypeLoader();
                    // With the in-memory store nothing is persisted, so jobs and triggers are
                    // rebuilt from these options on every start.
                    options.UseInMemoryStore();

                    options.AddJob<GetConfigJob>(opts => opts.WithIdentity(nameof(GetConfigJob)));
                    options.AddJob<AdProvisionJob>(opts => opts.WithIdentity(nameof(AdProvisionJob)));
                    options.AddJob<AdDeprovisionJob>(opts => opts.WithIdentity(nameof(AdDeprovisionJob)));

                    // Start times are staggered: the config job runs after 1 second, provisioning
                    // after 1 minute and deprovisioning after 2 minutes. For example, GetConfigJob
                    // reads its interval from the "GetConfigJobOptions" section.
                    options.AddTrigger(opts => opts.ForJob(nameof(GetConfigJob))
                        .WithIdentity(nameof(GetConfigJob) + "-trigger")
                        .StartAt(DateTimeOffset.UtcNow.AddSeconds(1))
                        .WithSimpleSchedule(x => x.WithIntervalInMinutes(GetIntervalInMinutes<GetConfigJob>(context.Configuration)).RepeatForever())
                    );

                    options.AddTrigger(opts => opts.ForJob(nameof(AdProvisionJob))
                        .WithIdentity(nameof(AdProvisionJob) + "-trigger")
                        .StartAt(DateTimeOffset.UtcNow.AddMinutes(1))
                        .WithSimpleSchedule(x => x.WithIntervalInMinutes(GetIntervalInMinutes<AdProvisionJob>(context.Configuration)).RepeatForever())
                    );
                    options.AddTrigger(opts => opts.ForJob(nameof(AdDeprovisionJob))
                        .WithIdentity(nameof(AdDeprovisionJob) + "-trigger")
                        .StartAt(DateTimeOffset.UtcNow.AddMinutes(2))
                        .WithSimpleSchedule(x => x.WithIntervalInMinutes(GetIntervalInMinutes<AdDeprovisionJob>(context.Configuration)).RepeatForever())
                    );

                    // AnyGroup makes JobFailureHandler listen to the executions of all three jobs.
                    options.AddJobListener<JobFailureHandler>(Quartz.Impl.Matchers.GroupMatcher<JobKey>.AnyGroup());
                })
                .AddQuartzHostedService(
                    q => { q.WaitForJobsToComplete = true; });
            services.AddTransient<IConfigurationService, ConfigurationService>();
            services.ConfigureHttpClient<ILanvoTecClientService, LanvoTecClientService>("LinkClientAddress");
            services.AddClientNotification(options =>
            {
                options.ClientName = "GarratoDorranoOnPrem.Client";
                // This evaluates while services are configured, so a missing address key fails the
                // build with ArgumentNullException before any job runs.
                options.LanvoTecUrl = GetLinkClientAddress(context.Configuration) + "/clientLink";
            });
            // Handlers are discovered only in the executing assembly.
            services.AddMediatR(config => { config.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly()); });
        }
    )
    .UseLanvoTecLogging(config =>
    {
        // Plain logs go to "logs" and JSON logs to "logs/json" under the program directory, and
        // plain log files are kept for 31 days.
        var logDir = Path.Combine(GetProgramDirectory(), "logs");
        config.FileLoggingEnabled = true;
        config.FileLoggingFormat = Path.Combine(logDir, "Access-Client-Worker-.log");
        config.FileLoggingRetainDays = 31;
        config.JsonFileLoggingEnabled = true;
        config.JsonFileLoggingFormat = Path.Combine(GetProgramDirectory(), Path.Combine("logs", "json"), "Access-Client-Worker-.log");
        // These filters apply an Information level to the chatty Grpc and Quartz namespaces.
        config.NamespaceFilters.Add("Grpc", Serilog.Events.LogEventLevel.Information);
        config.NamespaceFilters.Add("Quartz", Serilog.Events.LogEventLevel.Information);
    });
#pragma warning restore IDE0058

var app = builder.Build();

// This runs after Build but before Run, so anything that opens relative paths while the host is
// running sees the program directory.
Directory.SetCurrentDirectory(GetProgramDirectory());

app.Run();
return;

// Outside a service, the current directory is returned. As a service, the executable's folder is
// taken from the process main module, because a service's working directory is not its install
// folder. It throws if that folder cannot be found.
static string GetProgramDirectory()
{
    if (!WindowsServiceHelpers.IsWindowsService())
    {
        return Directory.GetCurrentDirectory();
    }

    return Path.GetDirectoryName(Process.GetCurrentProcess()?.MainModule?.FileName)
           ?? throw new Exception("Could not get directory where this service is running");
}

// For example, AdProvisionJob binds "AdProvisionJobOptions". If that section yields no options,
// ScheduledWorkerJobOptions.Default supplies the interval.
static int GetIntervalInMinutes<T>(IConfiguration configuration) =>
    configuration.GetSection(typeof(T).Name + "Options").Get<ScheduledWorkerJobOptions>()?.IntervalInMinutes
    ?? ScheduledWorkerJobOptions.Default.IntervalInMinutes;

static string GetLinkClientAddress(IConfiguration configuration) =>
    configuration["ServiceAddressOptions:LinkClientAddress"] ?? throw new ArgumentNullException("linkClientAddress", "The uri for LanvoTec client is not set.");
