/*
 * Sets up the ASP.NET Core host: ConfigureServices registers controllers, validators, MediatR
 * handlers, authentication, gRPC, SignalR, option bindings, singletons, scoped services and
 * background workers, and Configure builds the middleware pipeline and maps the endpoints.
 * Authentication runs through a policy scheme that sends each request to either cookie
 * authentication or OAuth2 token introspection, based on the Authorization header or an
 * access_token query on the notification hub path. The introspection client credentials are filled
 * in at the end of Configure, by changing the options monitor's cached "Bearer" instance once the
 * container exists. Service addresses come from the ServiceAddressOptions configuration section,
 * and a missing access or link address throws when it is read.
 */
using System.Reflection;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Client.Shared.Extensions;
using IxdeTec.Client.Shared.Infrastructure;
using IxdeTec.Ship.API.Authentication.OAuth2;
using IxdeTec.Ship.API.Background;
using IxdeTec.Ship.API.Background.OneTime;
using IxdeTec.Ship.API.GatewaySpeed;
using IxdeTec.Ship.API.Grpc;
using IxdeTec.Ship.API.Grpc.Interceptors;
using IxdeTec.Ship.API.Grpc.ResponseStreamWriters;
using IxdeTec.Ship.API.Hubs;
using IxdeTec.Ship.API.Middleware;
using IxdeTec.Ship.API.ServiceManager;
using IxdeTec.Ship.API.Services;
using IxdeTec.Ship.API.Services.AuditEvent;
using IxdeTec.Ship.API.Services.Icm;
using IxdeTec.Ship.API.Services.RemoteCommand;
using IxdeTec.Ship.API.Services.TermsAndConditions;
using IxdeTec.Ship.Application;
using IxdeTec.Ship.Application.Cache;
using IxdeTec.Ship.Application.Configuration;
using IxdeTec.Ship.Application.Domain.ManualConnect.Command;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Services.GatewaySpeed;
using IxdeTec.Ship.Application.Services.LiveConnection;
using IxdeTec.Ship.Application.Services.MacAddress;
using IxdeTec.Ship.Application.Services.NetworkControl;
using IxdeTec.Ship.Application.Services.TermsAndConditions;
using IxdeTec.Ship.Common.Domain.Queries;
using IxdeTec.Ship.Common.Extensions;
using IxdeTec.Ship.Common.Interceptors;
using IxdeTec.Ship.Common.Mediation;
using IxdeTec.Ship.Common.Oracle;
using IxdeTec.Ship.Common.Sqlite;
using LanvoTec;
using LanvoTec.ClientNotification;
using LanvoTec.Services.DigitalPlaformClient;
using IdentityModel.AspNetCore.OAuth2Introspection;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.API;

public class Startup
{
    /// <summary>
    /// Host configuration passed in by the constructor; every section binding and address lookup
    /// below reads from it.
    /// </summary>
    public IConfiguration Configuration { get; }

    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Only X-Forwarded-For is processed, so the client IP can come from the proxy header while
        // the scheme and host headers are ignored; UseForwardedHeaders runs first in Configure so
        // later middleware sees the forwarded address.
        services.Configure<ForwardedHeadersOptions>(options =>
        {
            options.ForwardedHeaders =
                ForwardedHeaders.XForwardedFor;
        });

        services.AddControllers(options =>
            {
                // Both filters are global, so they wrap every controller action without
                // per-controller attributes.
                options.Filters.Add<CustomExceptionFilter>();
                options.Filters.Add<ModelValidationActionFilter>();
            });
            
        // Picks up FluentValidation validators from this API assembly only; validators defined in
        // the other handler assemblies are not registered here.
        services.AddValidatorsFromAssembly(Assembly.GetAssembly(typeof(Startup)));

        services.AddOracleSupport(Configuration);

        services.AddLanvoTecSwagger(config =>
        {
            config.Title = "Garrato IxdeTec Ship API";
            config.Version = "v1";
            config.XmlFilePath = Path.ChangeExtension(Assembly.GetEntryAssembly()?.Location, "xml");
        });

        services.AddMediatR(config =>
        {
            // Handlers are discovered in three assemblies, the ones holding BaseHandler and
            // GetDataDirQuery plus this one, so a handler defined anywhere else is never resolved
            // by MediatR.
            config.RegisterServicesFromAssemblies(typeof(BaseHandler).Assembly, typeof(GetDataDirQuery).Assembly, Assembly.GetExecutingAssembly());
        });
        // The open generic registration makes HandlerLoggingBehavior wrap every request and
        // response pair that goes through MediatR, with a new instance per resolution.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(HandlerLoggingBehavior<,>));
        services.AddDispatcher(typeof(BaseHandler).Assembly);

        services.AddHttpContextAccessor();
        services.AddScoped<IClientSecretGenerator, ClientSecretGenerator>();
        
        // An in-process IDistributedCache; its contents are lost on restart and are not shared
        // between instances.
        services.AddDistributedMemoryCache();

        // Both defaults point to the policy scheme, so every authenticate and challenge, including
        // RequireAuthorization on the hub, goes through the selector below.
        services.AddAuthentication((options) =>
            {
                options.DefaultAuthenticateScheme = "CookiesOrBearer";
                options.DefaultChallengeScheme = "CookiesOrBearer";
            })
            .AddCookie("Cookies", options =>
            {
                options.LoginPath = new PathString("/Authentication/Login");
                options.SlidingExpiration = true;
                // we don't support redirects, so we'll just return 401 instead of redirect
                options.Events.OnRedirectToLogin = context =>
                {
                    context.Response.StatusCode = 401;
                    return Task.CompletedTask;
                };
            })
            .AddOAuth2Introspection("Bearer", options =>
            {
                // The authority and the introspection endpoint both come from
                // ServiceAddressOptions:AccessClientAddress; a value X gives the endpoint X plus
                // "/connect/introspect".
                options.Authority = GetAccessClientAddress(Configuration);
                options.DiscoveryPolicy.RequireHttps = false;
                options.CacheDuration = TimeSpan.FromSeconds(5);
                options.IntrospectionEndpoint = GetAccessClientAddress(Configuration) + "/connect/introspect";
                options.DiscoveryPolicy.ValidateIssuerName = false;
                options.DiscoveryPolicy.ValidateEndpoints = false;
                // When the introspection endpoint cannot be reached, the error text starts with
                // the no-connection constant and the status is set to 500 just before headers are
                // sent, so callers see a server fault instead of the usual 401 for a bad token;
                // any other failure keeps the default handling.
                options.Events.OnAuthenticationFailed = context =>
                {
                    if (context.Error != null &&
                        context.Error.StartsWith(OAuth2IntrospectionAuthenticationFailedEventErrors
                                                     .NoConnectionEstablishedToIntrospectionEndpoint))
                    {
                        // OnStarting runs after the challenge has set its own status code, so this
                        // value is the one that reaches the client.
                        context.Response.OnStarting(() =>
                        {
                            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                            return Task.CompletedTask;
                        });
                    }

                    return Task.CompletedTask;
                };
            })
            // Policy scheme that chooses Bearer when it's an API request, otherwise Cookies
            .AddPolicyScheme("CookiesOrBearer", "Cookies or Bearer", options =>
            {
                // Selection order: an Authorization header beginning with "Bearer "
                // (case-sensitive, trailing space included) wins; next comes an access_token query
                // on paths under /api/notificationHub; everything else uses Cookies, so "bearer
                // abc" in lower case falls through to Cookies.
                options.ForwardDefaultSelector = context =>
                {
                    var authHeader = context.Request.Headers.Authorization.ToString();
                    if (!string.IsNullOrEmpty(authHeader) &&
                        authHeader.StartsWith("Bearer ")) return "Bearer";

                    // Allow SignalR WebSocket connections to send token via query string
                    // because the browser WebSocket API does not support custom authorization headers
                    var accessToken = context.Request.Query["access_token"];
                    var path = context.Request.Path;
                    // An access_token query on any other path is ignored and the request is
                    // authenticated by cookie.
                    if (!string.IsNullOrEmpty(accessToken) &&
                        path.StartsWithSegments("/api/notificationHub"))
                    {
                        // Copying the token into the header lets the introspection handler, which
                        // reads the token from the Authorization header by default, find it for
                        // hub WebSocket requests.
                        context.Request.Headers.Authorization = "Bearer " + accessToken;
                        return "Bearer";
                    }

                    return "Cookies";
                };
            });
        
        // Add HttpClient for ManualConnectHandler
        services.AddHttpClient<ManualConnectHandler>();
        
        // Configure password hasher to use 10,000 iterations
        services.Configure<PasswordHasherOptions>(options =>
        {
            // This configure step is registered before the Bind call below, so a top-level
            // IterationCount key in configuration overrides 10,000; without that key this value
            // stays.
            options.IterationCount = 10_000;
        });
        
        // Also bind from configuration if available
        services.AddOptions<PasswordHasherOptions>()
            .Bind(Configuration);
            
        // Register the gRPC error logging interceptor
        services.AddScoped<GrpcErrorLoggingInterceptor>();
        
        // GrpcErrorLoggingInterceptor is registered as scoped just above, so each gRPC call gets
        // its instance from the request scope.
        services.AddGrpc(options =>
        {
            // Add global interceptor for error logging
            options.Interceptors.Add<GrpcErrorLoggingInterceptor>();
        });
        
        // Together with MapGrpcReflectionService in Configure, this lets gRPC tools list the
        // mapped services and their methods at runtime.
        services.AddGrpcReflection();
        
        // The server pings every 15 seconds and treats a client that sends nothing for 60 seconds
        // as gone; detailed errors send exception messages to hub clients, and the hub options set
        // this again for NotificationHub.
        services.AddSignalR(options =>
        {
            options.EnableDetailedErrors = true;
            options.HandshakeTimeout = TimeSpan.FromSeconds(30);
            options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            options.ClientTimeoutInterval = TimeSpan.FromSeconds(60);
        }).AddHubOptions<NotificationHub>(options =>
        {
            options.EnableDetailedErrors = true;
        });

        services.AddSingleton<IServerStreamWriterProvider<ServerReply>, ServerReplyStreamWriterProvider>();

        services.AddScoped<SqliteContext>();
        services.AddAutoRegisterServices(typeof(AutoRegisterService<,>).Assembly);
        services.AddScoped<IServiceManagerUdpListener, ServiceManagerUdpListener>();
        services.AddScoped<IServiceManagerMessageHandlerFactory, ServiceManagerMessageHandlerFactory>();
        services.Configure<GatewaySpeedListenerOptions>(Configuration.GetSection("GatewaySpeedListener"));
        services.AddSingleton<IGatewaySpeedTracker, GatewaySpeedTracker>();
        services.AddSingleton<IGatewayPeakSpeedCache, GatewayPeakSpeedCache>();
        services.AddSingleton<IGatewaySpeedMessageParser, GatewaySpeedMessageParser>();
        services.AddScoped<IGatewaySpeedUdpListener, GatewaySpeedUdpListener>();
        // Registered as a singleton first, and the hosted service resolves that same instance, so
        // anything injecting GatewaySpeedPersistenceService gets the running background instance
        // and not a second copy.
        services.AddSingleton<GatewaySpeedPersistenceService>();
        services.AddHostedService(sp => sp.GetRequiredService<GatewaySpeedPersistenceService>());
        services.AddSingleton<IMacAddressLookupService, OuiDatabaseLookup>();

        // Terms & Conditions services
        services.AddSingleton<ITermsAndConditionsService, TermsAndConditionsService>();
        services.AddScoped<ITermsAndConditionsCloudService, TermsAndConditionsCloudService>();
        services.AddHostedService<TermsAndConditionWorker>();
        
        services.AddScoped<IAuditEventSenderService, AuditEventMemoryBufferPusher>();
        // One buffer instance lives for the whole application, shared by every component that
        // depends on it across requests.
        services.AddSingleton<AuditEventMemoryBuffer>();
        services.AddHostedService<AuditEventSenderWorker>();

        services.AddScoped<ILiveConnectionDataHandler, LiveConnectionDataHandler>();
        
        services.AddScoped<IUploadExecutor, UploadExecutor>();

        // ICM services
        services.AddSingleton<IcmClient>();
        services.AddSingleton<IcmStatusTracker>();
        // All three IcmStatusTracker registrations resolve to one singleton: the concrete type,
        // the interface and the hosted service are the same running object.
        services.AddSingleton<IIcmStatusTracker>(sp => sp.GetRequiredService<IcmStatusTracker>());
        services.AddHostedService<IcmStatusTracker>(sp => sp.GetRequiredService<IcmStatusTracker>());
        services.AddSingleton<IcmSyncService>();
        services.AddScoped<IcmConnectionTestService>();

        // Network Control gateway services
        services.AddTransient<IGatewayConnectivityTester, GatewayConnectivityTester>();
        services.AddTransient<INetworkControlClient, NetworkControlClient>();
        services.AddTransient<INetworkControlConfigManager, NetworkControlConfigManager>();
        services.AddScoped<INCGatewayStateRepository, NCGatewayStateRepository>();

        // The host starts hosted services in registration order, so these run after the
        // persistence, terms, audit and ICM workers registered above, and they stop in reverse
        // order.
        services.AddHostedService<LiveConnectionUploadWorker>();
        services.AddHostedService<ServiceManagerUdpWorker>();
        services.AddHostedService<GatewaySpeedUdpWorker>();
        services.AddHostedService<GatewaySpeedCleanupService>();
        services.AddHostedService<SetDefaultCarrierIdWorker>();
        services.AddHostedService<NetworkControlGatewayWorker>();
        services.AddHostedService<NetworkControlConfigurationWorker>();

        // Pushing old logs upon request from server
        services.AddPushLogsOnRequestFromServer();

        services.AddReportVersionToLanvoTecClient("GarratoIxdeTecShipApi", Program.GetContentRoot(), Assembly.GetExecutingAssembly());

        // The client-link URL is the LinkClientAddress value plus "/clientLink"; the chained
        // clients are configured by the address names passed to them, and the two option sections
        // are bound from configuration.
        services.AddClientNotification((options) => 
            {
                options.ClientName = "GarratoIxdeTecShipApi.Client";
                options.LanvoTecUrl = GetLinkClientAddress(Configuration) + "/clientLink";
            })
            .ConfigureGrpcClient<Access.Client.Shared.UserActivity.UserActivityClient>("AccessClientGrpcAddress")
            .ConfigureHttpClient<ILanvoTecClientService, LanvoTecClientService>("LinkClientAddress")
            .ConfigureHttpClient<IRemoteCommandNotificationHandler, RemoteCommandNotificationHandler>("LinkTransferAddress")
            .Configure<ServiceAddressOptions>(configuration: Configuration.GetSection("ServiceAddressOptions"))
            .Configure<ServiceManagerOptions>(configuration: Configuration.GetSection("ServiceManagerOptions"));

        services.AddSingleton<IShipApiCacheProvider, ShipApiCacheProvider>();
        services.AddMemoryCache()
            .Configure<ShipApiCacheOptions>(o =>
            {
                // When the ShipApiCacheOptions section is missing, Get returns null, which gives
                // an 8-hour sliding expiration and no absolute expiration.
                var resolved = Configuration.GetSection("ShipApiCacheOptions").Get<ShipApiCacheOptions>();
                o.SlidingExpiration = resolved?.SlidingExpiration ?? TimeSpan.FromHours(8);
                o.AbsoluteExpirationRelativeToNow = resolved?.AbsoluteExpirationRelativeToNow;
            });
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IServiceProvider serviceProvider)
    {
        app.UseForwardedHeaders();
        // The exception handler middleware has already set status 500 by the time this runs, and
        // the body is a Response<string> carrying only the exception message as JSON.
        app.UseExceptionHandler(error =>
        {
            error.Run(async context =>
            {
                var exception = context.Features.Get<IExceptionHandlerPathFeature>().Error;
                var resp = new Response<string>(exception.Message);
                await context.Response.WriteAsJsonAsync(resp);
            });
        });

        // Origins come from the CorsOrigins array; if it is missing, the empty array allows no
        // cross-origin caller, and credentials are allowed only for the listed origins.
        app.UseCors(builder =>
            builder.WithOrigins(Configuration.GetSection("CorsOrigins").Get<string[]>() ?? [])
                .AllowAnyHeader()
                .AllowCredentials()
                .AllowAnyMethod()
        );
        
        // Authentication and authorization sit between UseRouting and UseEndpoints so they can see
        // endpoint metadata such as RequireAuthorization on the hub.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseLanvoTecSwagger(config => { config.RoutePrefix = "swagger"; });
        
        // Configure WebSocket options
        app.UseWebSockets(new WebSocketOptions()
        {
            KeepAliveInterval = TimeSpan.FromSeconds(120)
        });

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            // None of the gRPC services are marked RequireAuthorization here; the hub below is.
            endpoints.MapGrpcService<ShipBaseImpl>();
            endpoints.MapGrpcService<CarrierBaseImpl>();
            endpoints.MapGrpcService<LiveConnectionBaseImpl>();
            endpoints.MapGrpcService<MailBaseImpl>();
            endpoints.MapGrpcService<GarratoHostBaseImpl>();
            endpoints.MapGrpcService<AddressBookBaseImpl>();
            endpoints.MapGrpcService<AccountBaseImpl>();
            endpoints.MapGrpcService<ConfigBaseImpl>();
            endpoints.MapGrpcService<ConfigKeyValueImpl>();
            endpoints.MapGrpcService<UserActivityBaseImpl>();
            endpoints.MapGrpcService<KestrelPortImpl>();
            endpoints.MapGrpcService<FeatureFlagBaseImpl>();
            endpoints.MapGrpcService<LinkIntegrationBaseImpl>();
            endpoints.MapGrpcReflectionService();
            
            // This path must match the one checked by the scheme selector, or query-string tokens
            // from hub WebSocket clients would fall back to cookie authentication.
            endpoints.MapHub<NotificationHub>("/api/notificationHub").RequireAuthorization();
        });
        
        // Configure the OAuth2 options after DI is available.
        ConfigureOAuth2IntrospectionOptions(serviceProvider).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Get("Bearer") builds and caches the named options, running the registration lambda, so a
    /// missing access address throws here during startup; the ClientId and generated secret are
    /// then written onto that cached instance, which the introspection handler reads for later
    /// requests, and Configure blocks until the secret is generated.
    /// </summary>
    private static async Task ConfigureOAuth2IntrospectionOptions(IServiceProvider serviceProvider)
    {
        var clientSecretGenerator = serviceProvider.GetRequiredService<IClientSecretGenerator>();
        var opts = serviceProvider.GetRequiredService<IOptionsMonitor<OAuth2IntrospectionOptions>>();

        var jwtBearerOptions = opts.Get("Bearer");
        jwtBearerOptions.ClientId = "shipapi";
        jwtBearerOptions.ClientSecret = await clientSecretGenerator.GenerateShipApiClientSecret();
    }

    /// <summary>
    /// Only a missing key (null) throws; a key that exists is returned unchanged, without checking
    /// that it forms a valid URI.
    /// </summary>
    private static string GetLinkClientAddress(IConfiguration configuration)
    {
        var linkClientAddress = configuration["ServiceAddressOptions:LinkClientAddress"];
        if (linkClientAddress == null)
        {
            throw new ArgumentNullException("The uri for LanvoTec client is not set.");
        }

        return linkClientAddress;
    }

    /// <summary>
    /// Called twice while the Bearer options are built, once for the authority and once for the
    /// introspection endpoint, and throws under the same rule as the link address lookup.
    /// </summary>
    private static string GetAccessClientAddress(IConfiguration configuration)
    {
        var accessClientAddress = configuration["ServiceAddressOptions:AccessClientAddress"];
        if (accessClientAddress == null)
        {
            throw new ArgumentNullException("The uri for Access client is not set.");
        }

        return accessClientAddress;
    }
}
