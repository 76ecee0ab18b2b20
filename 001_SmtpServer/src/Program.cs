/*
 * Builds and runs a host that can run as a Windows service and hands raw connections on one
 * Kestrel endpoint to SmtpConnectionHandler instead of an HTTP pipeline. Logging, configuration,
 * gRPC and HTTP clients, options and hosted services are registered first; the host then runs
 * until it is stopped.
 */
using Access.Client.Shared;
using IxdeTec.Client.Shared.Configuration;
using IxdeTec.Client.Shared.Extensions;
using IxdeTec.Client.Shared.Infrastructure;
using LanvoTec.ClientNotification;
using Microsoft.AspNetCore.Connections;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using Serilog.Events;
using Smtp.Server;
using Smtp.Server.Infrastructure;
using Smtp.Server.Services;
using Smtp.Server.Utils;

#pragma warning disable IDE0130

// Port 0 lets the operating system pick any free port, so the endpoint exists before a configured
// port is known.
var initialKestrelConfig = new Dictionary<string, string>
        {
            { "Kestrel:Endpoints:KestrelListenUrl:Url", "http://*:0" }
        };

IHost host = Host.CreateDefaultBuilder(args)
.UseWindowsService()
.UseLanvoTecLogging(config =>
{
    // Falls back to a "logs" folder under the content root when the registry gives no path; JSON
    // logs always go under the content root.
    var logDir = ProgramPaths.GetRegistryLogPath();
    if (logDir == null)
        logDir = Path.Combine(ProgramPaths.GetContentRoot(), "logs");
    config.FileLoggingEnabled = true;
    config.FileLoggingFormat = Path.Combine(logDir, "SMTP-Server-.log");
    config.FileLoggingRetainDays = 31;

    config.JsonFileLoggingEnabled = true;
    config.JsonFileLoggingFormat = Path.Combine(ProgramPaths.GetContentRoot(),
        Path.Combine("logs", "json"), "SMTP-Server-.log");

    // Grpc namespace events are logged only at Fatal level.
    config.NamespaceFilters.Add(
        "Grpc",
        LogEventLevel.Fatal);
})
.ConfigureAppConfiguration((context, config) =>
{
    // Added as a source so the "Kestrel" section read below contains the KestrelListenUrl
    // endpoint.
    config.Add(new CustomConfigurationSource(initialKestrelConfig));
})
.ConfigureWebHostDefaults(builder =>
{
    builder.ConfigureKestrel((context, serverOptions) =>
    {
        // The true argument turns on reload of the Kestrel section when the configuration changes.
        serverOptions.Configure(context.Configuration.GetSection("Kestrel"), true)
        .Endpoint("KestrelListenUrl", listenOptions =>
        {
            listenOptions.ListenOptions.UseConnectionHandler<SmtpConnectionHandler>();
        });
    });

    // An empty app is still needed, because a web host with no Configure call fails at startup.
    builder.Configure(app => { });
})
.ConfigureServices((context, services) =>
{
    services
    .ConfigureGrpcClient<IxdeTec.Client.Mail.Mail.MailClient>("ShipApiGrpcAddress")
    .ConfigureGrpcClient<IxdeTec.Client.Ship.Ship.ShipClient>("ShipApiGrpcAddress")
    .ConfigureGrpcClient<Access.Client.Shared.Account.AccountClient>("ShipApiGrpcAddress")
    .ConfigureGrpcClient<IxdeTec.Client.Config.Config.ConfigClient>("ShipApiGrpcAddress")
    .ConfigureGrpcClient<IxdeTec.Client.AddressBook.AddressBook.AddressBookClient>("ShipApiGrpcAddress")
    .ConfigureGrpcClient<IxdeTec.Client.KestrelPort.KestrelPort.KestrelPortClient>("ShipApiGrpcAddress")
    .ConfigureGrpcClient<UserActivity.UserActivityClient>("AccessClientGrpcAddress")
    .ConfigureHttpClient<IAuthenticationService, AuthenticationService>("AccessClientAddress")
    .ConfigureHttpClient<IUserActivityService, UserActivityService>("AccessClientAddress")

    .Configure<SmtpServerOptions>(context.Configuration.GetSection(nameof(SmtpServerOptions)))
    .Configure<ServiceAddressOptions>(context.Configuration.GetSection(nameof(ServiceAddressOptions)));

    // Registers a hosted service that uses "VES_SMTPPORT" for Kestrel port updates.
    services.AddHostedServiceForKestrelPortUpdate("VES_SMTPPORT");


    services.ConfigureHttpClient<ILanvoTecClientService, LanvoTecClientService>("LinkClientAddress");

    services.AddPushLogsOnRequestFromServer();
    services.AddClientNotification(options => {
        options.ClientName = "Smtp.Server";
        // GetClientLink throws when the option is missing, at the time this options delegate runs.
        options.LanvoTecUrl = GetClientLink(context.Configuration) + "/clientLink";
    });

    services.AddHostedService<CleanupService>();
}).Build();

await host.RunAsync();

static string GetClientLink(IConfiguration configuration)
{
    var clientLink = configuration["ServiceAddressOptions:LinkClientAddress"];
    // A null value throws ArgumentNullException, with the message passed as the parameter name.
    ArgumentNullException.ThrowIfNull(clientLink, "The uri for LanvoTec client is not set.");
    return clientLink;
}
