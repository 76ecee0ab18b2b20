/*
 * Extension methods on IServiceCollection register the application's dependencies. They cover a
 * scoped SQLite-backed EF Core context, a custom 400 response for invalid model state, controllers
 * with a global exception filter and a raw-body input formatter, repositories, and typed HTTP
 * clients with retry policies and auth handlers. Each method returns the same collection, so calls
 * can be chained at startup. Several interfaces get both a typed-client registration and a later
 * plain transient one, and the container resolves a service type to its last registration.
 */
using System;
using System.Net.Http;
using System.Reflection;
using LanvoTec.Client.API.HostedServices.CarrierDetection.Services;
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.Filters;
using LanvoTec.Client.API.Infrastructure.Handlers;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Client.API.Services.Config;
using LanvoTec.Client.API.Services.Cryptography;
using LanvoTec.Client.API.Services.InstallationInfo;
using LanvoTec.Client.API.Services.UnattendedInstallation;
using LanvoTec.Handlers;
using LanvoTec.Services.DigitalPlaformClient;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using AuthHandler = LanvoTec.Client.API.Infrastructure.Handlers.AuthHandler;

namespace LanvoTec.Client.API.Extensions
{
    /// <summary>
    /// IServiceCollectionExtenions.
    /// </summary>
    public static class IServiceCollectionExtenions
    {
        /// <summary>
        /// AddCustomDbContext.
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        internal static IServiceCollection AddCustomDbContext(this IServiceCollection services)
        {
            // The context and its options are both scoped, so each request scope gets its own
            // ConfigContext over the SQLite connection built from the configured database name.
            services.AddDbContext<ConfigContext>(options =>
                options.UseSqlite(ConfigContext.InitializeSQLiteConnection(Program.ApplicationOptions.DatabaseName), sqlOptions =>
                    {
                        // Points EF Core at the assembly containing Startup, so migrations are
                        // looked up and applied from there.
                        sqlOptions.MigrationsAssembly(typeof(Startup).GetTypeInfo().Assembly.GetName().Name);
                    }),
                ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            return services;
        }

        /// <summary>
        /// AddCustomOptions.
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        internal static IServiceCollection AddCustomOptions(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            services.Configure<ApiBehaviorOptions>(options =>
            {
                // Replaces the automatic 400 response that ApiController produces when model
                // binding or validation fails. The response is a ValidationProblemDetails carrying
                // the model-state errors and the request path as Instance.
                options.InvalidModelStateResponseFactory = context =>
                {
                    var problemDetails = new ValidationProblemDetails(context.ModelState)
                    {
                        Instance = context.HttpContext.Request.Path,
                        Status = 400,
                        Detail = "Please refer to the errors property for additional details."
                    };

                    // Limits the content types this result may be written as to the problem+json
                    // and problem+xml media types.
                    return new BadRequestObjectResult(problemDetails)
                    {
                        ContentTypes =
                        {
                            "application/problem+json", "application/problem+xml"
                        }
                    };
                };
            });

            return services;
        }

        /// <summary>
        /// AddCustomControllers.
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        internal static IServiceCollection AddCustomControllers(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            services.AddControllers(options =>
            {
                // Added by type, so MVC creates the filter through dependency injection and it
                // applies to every controller action.
                options.Filters.Add(typeof(HttpGlobalExceptionFilter));
                // Inserted at index 0 because MVC uses the first input formatter that can read a
                // request. This way RawRequestBodyFormatter is asked before the built-in JSON
                // formatter.
                options.InputFormatters.Insert(0, new RawRequestBodyFormatter());
            });
            return services;
        }

        /// <summary>
        /// Adds the repositories.
        /// </summary>
        /// <returns>Microsoft.Extensions.DependencyInjection.IServiceCollection.</returns>
        internal static IServiceCollection AddRepositories(this IServiceCollection services)
        {
            // Transient repositories are created anew on every resolution, whereas
            // ConfigFetchedSupervisor is a singleton whose state is shared by all consumers for
            // the life of the app.
            services.AddTransient<TokenRepository>();
            services.AddTransient<InstallationRepository>();
            services.AddSingleton<ConfigFetchedSupervisor>();
            services.AddTransient<UpdateRepository>();
            return services;
        }

        /// <summary>
        /// Adds the named HTTP clients to DI. This allows the IHttpClientFactory to manage the lifetimes of the clients.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns>The services passed in</returns>
        internal static IServiceCollection AddNamedHttpClients(this IServiceCollection services, IConfiguration configuration)
        {
            // A single AuthCoordinator instance is shared across every request and every client
            // that depends on it.
            services.AddSingleton<AuthCoordinator>();

            // The auth client gets a ten-minute timeout and the compression primary handler, but
            // no retry policy and no AuthHandler in its pipeline.
            services.AddHttpClient<IAuthService, AuthService>(client =>
            {
                client.Timeout = TimeSpan.FromMinutes(10);
            })
                .ConfigurePrimaryHttpMessageHandler(HttpClientHandlers.CompressionHandler);

            // Both handlers must be registered in the container, because AddHttpMessageHandler
            // resolves them from it each time a client pipeline is built.
            services.AddTransient<AuthHandler>();
            services.AddTransient<BrotliCompressionDelegatingHandler>();

            // AddTransientHttpErrorPolicy retries on HttpRequestException, 5xx and 408 responses.
            // WaitAndRetryAsync(2, t => FromSeconds(t)) makes up to two retries, waiting 1 second
            // and then 2 seconds, so a request is tried at most three times. The retry policy is
            // added before AuthHandler, so it is outermost and every retry passes through
            // AuthHandler again.
            services.AddHttpClient<IConfigService>()
                .ConfigurePrimaryHttpMessageHandler(HttpClientHandlers.CompressionHandler)
                .AddTransientHttpErrorPolicy(x => x.WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(t)))
                .AddHttpMessageHandler<AuthHandler>();

            services.AddHttpClient<IServiceVersionOrderService>()
                .ConfigurePrimaryHttpMessageHandler(HttpClientHandlers.CompressionHandler)
                .AddTransientHttpErrorPolicy(x => x.WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(t)))
                .AddHttpMessageHandler<AuthHandler>();

            // These clients keep the default primary handler, without the compression handler used
            // above.
            services.AddHttpClient<IRuntimeInformationShoreReportService>()
                .AddTransientHttpErrorPolicy(x => x.WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(t)))
                .AddHttpMessageHandler<AuthHandler>();

            services.AddHttpClient<IServiceVersionShoreReportService>()
                .AddTransientHttpErrorPolicy(x => x.WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(t)))
                .AddHttpMessageHandler<AuthHandler>();

            services.AddHttpClient<IInstallationInfoService>()
                .AddTransientHttpErrorPolicy(x => x.WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(t)))
                .AddHttpMessageHandler<AuthHandler>();

            services.AddHttpClient<ICarrierDetectionReporter>()
                .AddTransientHttpErrorPolicy(x => x.WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(t)))
                .AddHttpMessageHandler<AuthHandler>();

            // This client is configured with retries only; no AuthHandler is added to its
            // pipeline.
            services.AddHttpClient<IUnattendedInstallationService>()
                .AddTransientHttpErrorPolicy(x => x.WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(t)));

            // The handlers run outermost first: the retry policy, then AuthHandler, then the
            // Brotli compression handler nearest to the network.
            services.AddHttpClient("LanvoTecRetrieveLogsHandler")
                .AddTransientHttpErrorPolicy(x => x.WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(t)))
                .AddHttpMessageHandler<AuthHandler>()
                .AddHttpMessageHandler<BrotliCompressionDelegatingHandler>();

            // This is the only typed client here registered with a concrete implementation type,
            // and no AuthHandler is attached.
            services.AddHttpClient<IDownloadInstallerService, DownloadInstallerService>()
                .AddTransientHttpErrorPolicy(x => x.WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(t)));

            // These transient registrations come after the typed-client registrations for the same
            // interfaces. When these interfaces are resolved, the container returns these later
            // registrations.
            services.AddTransient<IUnattendedInstallationService, UnattendedInstallationService>();
            services.AddTransient<ICarrierDetectionReporter, CarrierDetectionReporter>();
            services.AddTransient<IInstallationInfoService, InstallationInfoService>();
            services.AddTransient<IServiceVersionShoreReportService, ServiceVersionShoreReportService>();
            services.AddTransient<IRuntimeInformationShoreReportService, RuntimeInformationShoreReportService>();
            services.AddTransient<IServiceVersionOrderService, ServiceVersionOrderService>();
            services.AddTransient<IConfigService, ConfigService>();

            return services;
        }

        /// <summary>
        /// Adds the health services to DI.
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        internal static IServiceCollection AddHealthServices(
            this IServiceCollection services)
        {
            // Scoped registrations give one instance per request scope, which all consumers within
            // that scope share.
            services.AddScoped<INetworkService, NetworkService>();
            services.AddScoped<IRuntimeInfoService, RuntimeInfoService>();
            services.AddScoped<ILanvoTecServiceVersion, FileLanvoTecServiceVersion>();
            return services;
        }

        /// <summary>
        /// Adds the service version services.
        /// </summary>
        /// <returns>Microsoft.Extensions.DependencyInjection.IServiceCollection.</returns>
        internal static IServiceCollection AddServiceVersionServices(this IServiceCollection services)
        {
            services.AddScoped<IServiceVersionService, ServiceVersionService>();
            // IRuntimeInfoService is also registered in AddHealthServices, so calling either
            // method alone makes it resolvable. If both methods run, the later registration is the
            // one resolved.
            services.AddScoped<IRuntimeInfoService, RuntimeInfoService>();
            return services;
        }
    }
}
