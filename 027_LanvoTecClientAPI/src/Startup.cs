/*
 * Registers the API's services and maps its endpoints: the controllers and the SignalR hub at
 * /clientLink. The options parsed on the command line are registered as a ready IOptions instance,
 * so Program.ApplicationOptions must be set before ConfigureServices runs. MediatR handlers are
 * found in this assembly, and ClientLinkUserIdProvider decides which user each hub connection
 * belongs to.
 */
using LanvoTec.Client.API.Extensions;
using LanvoTec.Client.API.HostedServices;
using LanvoTec.Client.API.HostedServices.CarrierDetection;
using LanvoTec.Client.API.HostedServices.LiveLink;
using LanvoTec.Client.API.HostedServices.RotatingKey;
using LanvoTec.Client.API.HostedServices.Unattended;
using LanvoTec.Client.API.HostedServices.UpdateServices;
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Services;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Client.API.Services.Cryptography;
using LanvoTec.Client.API.Services.HostServiceControl;
using LanvoTec.Data.Common.Json;
using Microsoft.AspNetCore.SignalR;

namespace LanvoTec.Client.API;

public class Startup
{
    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddCustomDbContext()
            .AddCustomOptions(Configuration)
            .AddCustomControllers(Configuration)
            .AddRepositories()
            .AddNamedHttpClients(Configuration)
            .AddHealthServices()
            .AddServiceVersionServices();

        services.AddSingleton(Microsoft.Extensions.Options.Options.Create(Program.ApplicationOptions));
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(Startup).Assembly));
        services.AddSignalR();
        services.AddSingleton<IUserIdProvider, ClientLinkUserIdProvider>();
        services.AddSingleton<IJsonSerializer, JsonSerializer>();
        services.AddSingleton<IGarratoCloudService, GarratoCloudService>();

        // These hold state shared by requests, handlers and hosted services.
        services.AddSingleton<ILiveLinkNotificationService, LiveLinkNotificationService>();
        services.AddSingleton<IConnectionStatusProvider, ConnectionStatusProvider>();
        services.AddSingleton<CarrierDetectionContainer>();
        services.AddSingleton<UpdateSynchronizer>();

        // CryptographyService is scoped, so each request gets its own; WindowsService is transient
        // and is created anew on every resolve.
        services.AddScoped<ICryptographyService, CryptographyService>();
        services.AddTransient<IWindowsService, WindowsService>();

        // The listener is registered as a singleton first, and the hosted-service registration
        // resolves that same instance, so other classes can inject the running listener.
        services.AddSingleton<LiveLinkListenerService>();
        services.AddHostedService(provider => provider.GetRequiredService<LiveLinkListenerService>());
        services.AddHostedService<CarrierDetectionService>();
        services.AddHostedService<RuntimeInformationService>();
        services.AddHostedService<KeyRotationService>();
        services.AddHostedService<UpdateService>();
        services.AddHostedService<UnattendedInstallationHostedService>();
    }

    public void Configure(IApplicationBuilder app)
    {
        // UseRouting must come before UseEndpoints so that an endpoint is matched before it is
        // run.
        app.UseRouting();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            endpoints.MapHub<ClientLinkHub>("/clientLink");
        });
    }
}
