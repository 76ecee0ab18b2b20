/*
 * Sets up an ASP.NET Core host. ConfigureServices registers MVC, Razor Pages, gRPC, session and
 * cookie sign-in, an OpenIddict authorization server and validator stored through the SQLite
 * ApplicationDbContext, outbound HTTP and gRPC clients, crew-auth services, client notification,
 * MediatR and four repeating Quartz jobs. Configure then builds the same request pipeline twice,
 * once under "/auth" and once at the root. The IConfiguration passed to the constructor is the
 * only shared state. Both phases and the private helpers read it, so configuration values decide
 * addresses, job intervals and CORS origins.
 */
using System.Reflection;
using System.Text.Json;

using Access.Client.Shared;

using IxdeTec.Client.Shared.Extensions;

using LanvoTec.ClientNotification;
using LanvoTec.DatabaseMigration;
using LanvoTec.Services.DigitalPlaformClient;

using BranoLin.Client.Common.Configuration;
using BranoLin.Client.Configuration;
using BranoLin.Client.CrewAuth;
using BranoLin.Client.Data;
using BranoLin.Client.Extensions;
using BranoLin.Client.ScheduledJobs;
using BranoLin.Client.Services;
using BranoLin.Client.Validations;

using Grpc.Core;

using MediatR;

using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Validation.AspNetCore;

using Quartz;

namespace BranoLin.Client;

public class Startup
{
    public Startup(IConfiguration configuration)
    {
        // Kept for the life of the host; lambdas registered below read it later, when their
        // options or pipelines are built.
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    #region Services

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers();
        services.AddRazorPages();

        services.AddHttpContextAccessor();

        // consume data from SOF when running behind a proxy
        services.Configure<ForwardedHeadersOptions>(options =>
        {
            // Only the host and scheme are taken from the proxy, not X-Forwarded-For, so the
            // remote IP stays the proxy's. Clearing both lists removes the default loopback-only
            // restriction, so these headers are honoured from any sender.
            options.ForwardedHeaders = ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto;
            options.KnownNetworks.Clear();
            options.KnownProxies.Clear();
        });

        services.AddSession(options =>
        {
            // Name of the cookie that will be created for the session
            options.Cookie.Name = ".AspNetCore.Session"; // do not rename this cookie
            // IsEssential lets the session cookie be written even when a cookie-consent policy
            // would otherwise block non-essential cookies; Lax still sends it on top-level
            // navigations from other sites.
            options.IdleTimeout = TimeSpan.FromHours(12);
            options.Cookie.HttpOnly = true;
            options.Cookie.IsEssential = true;
            options.Cookie.SameSite = SameSiteMode.Lax;
        });

        AddOpenIdDict(services);

        #region Add Authentication

        services.AddAuthentication(options =>
        {
            // Requests with no scheme named are authenticated and challenged through the "Access"
            // cookie below.
            options.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme!;
        })
        .AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, options =>
        {
            options.Cookie.Name = "Access";
            options.ExpireTimeSpan = TimeSpan.FromHours(12);
            // With sliding expiration off, a sign-in ends 12 hours after it was issued, however
            // active the user is.
            options.SlidingExpiration = false;
        })
        .AddCookie("RoleInitialSetup", o =>
        {
            o.ExpireTimeSpan = TimeSpan.FromHours(1);
            o.Cookie.Name = "initial_setup";
            // This second cookie scheme lasts one hour but is reissued on activity, so it stays
            // alive while the setup pages are in use.
            o.SlidingExpiration = true;
        });

        #endregion
        #region Add hosted worker

        services.AddHostedService<Worker>();

        #endregion

        #region Set up database

        // The migration runs after the host starts. The interceptor resolved below is what makes
        // database commands wait for it.
        services.AddDatabaseMigrationAfterStartup<ApplicationDbContext>();

        services.AddDbContext<ApplicationDbContext>((sp, options) =>
        {
            // The SQLite file path is relative to the process working directory. UseOpenIddict
            // must name the same entity types and Guid key as ReplaceDefaultEntities in
            // AddOpenIdDict, or the stores and the model will not match.
            options.UseSqlite("Filename=BranoLin.sqlite3")
                .AddInterceptors(sp.GetRequiredService<WaitForDatabaseMigrationInterceptor<ApplicationDbContext>>())
                .UseOpenIddict<AccessApplication, AccessAuthorization, AccessScope, AccessToken, Guid>();
        });

        #endregion
        #region Set up gRpc and http Client

        // Each client is given a configuration key name, not an address. All five gRPC clients
        // share the "ShipApiGrpcAddress" key.
        services.ConfigureHttpClient<ILanvoTecClientService, LanvoTecClientService>(
                "LinkClientAddress")
            .ConfigureGrpcClient<Account.AccountClient>("ShipApiGrpcAddress")
            .ConfigureGrpcClient<IxdeTec.Client.Ship.Ship.ShipClient>("ShipApiGrpcAddress")
            .ConfigureGrpcClient<IxdeTec.Client.Mail.Mail.MailClient>("ShipApiGrpcAddress")
            .ConfigureGrpcClient<ConfigKeyValue.ConfigKeyValueClient>("ShipApiGrpcAddress")
            .ConfigureGrpcClient<IxdeTec.Client.UserActivity.UserActivity.UserActivityClient>("ShipApiGrpcAddress")
            .Configure<IxdeTec.Client.Shared.Infrastructure.ServiceAddressOptions>(Configuration.GetSection("ServiceAddressOptions"));

        #endregion
        #region Set up quartz

        services.AddQuartz(options =>
        {
            options.UseSimpleTypeLoader();
            // The in-memory store keeps no schedule across restarts, so every trigger below is
            // rebuilt on each start.
            options.UseInMemoryStore();

            // get config job
            options.AddJob<GetConfigJob>(opts => opts.WithIdentity("GetConfigJob"));
            // Each trigger starts one second after it is built and repeats with no end. Its
            // interval comes from "<JobName>Options:IntervalInMinutes", and its ForJob name must
            // match the identity given in AddJob.
            options.AddTrigger(opts => opts
                .ForJob("GetConfigJob")
                .WithIdentity("GetConfigJob-trigger")
                .WithSimpleSchedule(x => x
                .WithInterval(TimeSpan.FromMinutes(GetJobIntervalInMinutesScheduleFromConfiguration<GetConfigJob>(Configuration)))
                .RepeatForever())
                .StartAt(DateTimeOffset.UtcNow.AddSeconds(1)));

            // refresh crew auth keys job
            options.AddJob<RefreshCrewAuthKeysJob>(opts => opts.WithIdentity("RefreshCrewAuthKeysJob"));
            options.AddTrigger(opts => opts
                .ForJob("RefreshCrewAuthKeysJob")
                .WithIdentity("RefreshCrewAuthKeysJob-trigger")
                .WithSimpleSchedule(x => x
                .WithInterval(TimeSpan.FromMinutes(GetJobIntervalInMinutesScheduleFromConfiguration<RefreshCrewAuthKeysJob>(Configuration)))
                .RepeatForever())
                .StartAt(DateTimeOffset.UtcNow.AddSeconds(1)));

            // send user activity
            options.AddJob<SendUserActivityJob>(opts => opts.WithIdentity("SendUserActivityJob"));
            options.AddTrigger(opts => opts
                .ForJob("SendUserActivityJob")
                .WithIdentity("SendUserActivityJob-trigger")
                .WithSimpleSchedule(x => x
                    .WithInterval(TimeSpan.FromMinutes(GetJobIntervalInMinutesScheduleFromConfiguration<SendUserActivityJob>(Configuration)))
                    .RepeatForever())
                .StartAt(DateTimeOffset.UtcNow.AddSeconds(1)));

            //delete historical user activity data
            options.AddJob<DeleteHistoricalUserActivityJob>(opts => opts.WithIdentity("DeleteHistoricalUserActivityJob"));
            options.AddTrigger(opts => opts
                .ForJob("DeleteHistoricalUserActivityJob")
                .WithIdentity("DeleteHistoricalUserActivityJob-trigger")
                .WithSimpleSchedule(x => x
                .WithInterval(TimeSpan.FromMinutes(GetJobIntervalInMinutesScheduleFromConfiguration<DeleteHistoricalUserActivityJob>(Configuration)))
                    .RepeatForever())
                .StartAt(DateTimeOffset.UtcNow.AddSeconds(1)));
        });
        // On shutdown the hosted scheduler waits for running jobs to finish instead of
        // interrupting them.
        services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);


        #endregion

        services.AddGrpc();

        services.AddTransient<Common.Services.IConfigurationService, Common.Services.ConfigurationService>();

        AddCrewAuth(services);

        // Add activity audit service
        services.AddActivityAuditService(Configuration);

        services.AddClientNotification(options =>
        {
            options.ClientName = $"GarratoDorranoOnPrem.Client";
            // If the configured address is "X", the notification URL becomes "X/clientLink". A
            // missing address throws whenever this delegate runs.
            options.LanvoTecUrl = GetLinkClientAddress(Configuration) + "/clientLink";
        });

        // Scans this assembly for MediatR request and notification handlers.
        services.AddMediatR(config => config.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly()));

        services.AddPushLogsOnRequestFromServer();
    }

    /// <summary>
    /// Binds CrewAuthOptions from the "CrewAuth" section and registers a named HTTP client with a
    /// 30-second timeout. The environment and key objects are created once per request scope, while
    /// a single DpopProofValidator is shared by all requests.
    /// </summary>
    private void AddCrewAuth(IServiceCollection services)
    {
        services.Configure<CrewAuthOptions>(Configuration.GetSection("CrewAuth"));
        services.AddHttpClient("CrewAuth", c => c.Timeout = TimeSpan.FromSeconds(30));
        services.AddScoped<CrewAuth.CrewAuthEnvironment>();
        services.AddScoped<CrewAuth.CrewAuthKeys>();
        services.AddSingleton<CrewAuth.DpopProofValidator>();
    }

    /// <summary>
    /// Configures OpenIddict in three parts: core storage through ApplicationDbContext with the
    /// custom entity types, the server with its endpoints, flows and replaced validation handlers,
    /// and token validation against this same local server.
    /// </summary>
    private static void AddOpenIdDict(IServiceCollection services)
    {
        services.AddOpenIddict()
            .AddCore(options =>
            {
                options.UseEntityFrameworkCore()
                    .UseDbContext<ApplicationDbContext>()
                    .ReplaceDefaultEntities<AccessApplication, AccessAuthorization, AccessScope, AccessToken, Guid>();

                // Adds OpenIddict's scheduled pruning of old tokens and authorizations to the
                // Quartz scheduler registered in ConfigureServices.
                options.UseQuartz();

                options.ReplaceTokenManager<AccessToken, Services.CustomTokenManager>();
            })
            .AddServer(options =>
            {
                // These paths are relative to the branch path base, so under the "/auth" branch
                // the token endpoint answers at "/auth/connect/token".
                options.SetAuthorizationEndpointUris("connect/authorize")
                       .SetEndSessionEndpointUris("connect/logout", "connect/endsession")
                       .SetTokenEndpointUris("connect/token")
                       .SetUserInfoEndpointUris("connect/userinfo")
                       .SetIntrospectionEndpointUris("connect/introspect")
                       .SetRevocationEndpointUris("connect/revoke");

                options.RegisterScopes("email", "profile", "roles");

                options.AllowAuthorizationCodeFlow();
                options.AllowRefreshTokenFlow();

                options.AllowPasswordFlow();
                options.AllowClientCredentialsFlow();

                // Token exchange: allows third-party apps to exchange crew session tokens
                // for Branolin tokens
                options.AllowTokenExchangeFlow();
                options.Configure(o =>
                {
                    // Only access tokens and generic JWTs are accepted as subject tokens. With the
                    // actor list cleared, no actor token type is listed as accepted.
                    o.SubjectTokenTypes.Clear();
                    o.SubjectTokenTypes.Add(OpenIddictConstants.TokenTypeIdentifiers.AccessToken); // accept crew_session tokens as if they were access tokens
                    o.SubjectTokenTypes.Add(OpenIddictConstants.TokenTypeIdentifiers.GenericJsonWebToken); // accept JwtBearerToken as if they were JWT tokens
                    o.ActorTokenTypes.Clear(); // no actor tokens are supported in our authentication flows
                });
                // Crew vessel validation: validates vessel API key for token exchange with crew token type
                options.AddEventHandler(ValidateCrewVesselSubjectToken.Descriptor);
                // Access tokens last 16 hours, which is longer than the 12-hour "Access" cookie.
                options.SetAccessTokenLifetime(TimeSpan.FromHours(16));
                options.AddDevelopmentEncryptionCertificate()
                    .AddDevelopmentSigningCertificate();
                options.UseDataProtection();

                // Clients receive an opaque reference, and the token itself is stored in the
                // database. Together with EnableTokenEntryValidation below, every use checks the
                // stored entry, so revocation takes effect at once.
                options.UseReferenceAccessTokens();

                // With passthrough enabled, these endpoints reach the application's own
                // controllers after OpenIddict validates them. Disabling the transport requirement
                // allows plain HTTP, for example behind the forwarding proxy configured above.
                options.UseAspNetCore()
                       .EnableAuthorizationEndpointPassthrough()
                       .EnableEndSessionEndpointPassthrough()
                       .EnableTokenEndpointPassthrough()
                       .EnableUserInfoEndpointPassthrough()
                       .EnableStatusCodePagesIntegration()
                       .DisableTransportSecurityRequirement();

                // This validation is replaced by ours because it limits what sites we are allowed to send third parties to
                options.RemoveEventHandler(OpenIddictServerHandlers.Authentication.ValidateClientRedirectUri.Descriptor);
                // The replacement handler takes the removed handler's order, so it runs at the
                // same point in the validation chain. The degraded-mode filter limits it to
                // servers that use the database-backed stores.
                options.AddEventHandler<OpenIddictServerEvents.ValidateAuthorizationRequestContext>(builder =>
                    builder.AddFilter<OpenIddictServerHandlerFilters.RequireDegradedModeDisabled>()
                        .UseScopedHandler<ValidateThirdPartyClientRedirectUri>()
                        .SetOrder(OpenIddictServerHandlers.Authentication.ValidateClientRedirectUri.Descriptor.Order));

                // For webmail implicit flow, we should check the user (current user in ixdeTec) has the permission on webmail
                options.AddEventHandler<OpenIddictServerEvents.ValidateAuthorizationRequestContext>(builder =>
                    builder.AddFilter<OpenIddictServerHandlerFilters.RequireDegradedModeDisabled>()
                        .UseScopedHandler<ValidateWebmailPermission>()
                        .SetOrder(OpenIddictServerHandlers.Authentication.ValidateClientRedirectUri.Descriptor.Order + 1));
                // The default handler won't allow the post_logout_redirect_uri to be on a different base than the current domain.
                // This makes it skip the validation, which is okay as long as we don't call SignOut
                options.RemoveEventHandler(OpenIddictServerHandlers.Session.ValidatePostLogoutRedirectUriParameter.Descriptor);
                // The client-specific post-logout check is removed as well, so neither built-in
                // check runs.
                options.RemoveEventHandler(OpenIddictServerHandlers.Session.ValidateClientPostLogoutRedirectUri.Descriptor);
                options.AddEventHandler<OpenIddictServerEvents.ValidateEndSessionRequestContext>(builder =>
                {
                    builder.UseInlineHandler(c =>
                    {
                        // Stops OpenIddict's remaining end-session validation handlers from
                        // running and passes the request on to the application.
                        c.SkipRequest();
                        return default;
                    });
                    builder.SetOrder(OpenIddictServerHandlers.Session.ValidatePostLogoutRedirectUriParameter.Descriptor.Order);
                });
            })
            .AddValidation(options =>
            {
                // Tokens are checked against the local server's settings and storage. Data
                // protection must match the server's format, or the validator could not read the
                // tokens it issues.
                options.UseLocalServer();
                options.EnableTokenEntryValidation();
                options.UseAspNetCore();
                options.UseDataProtection();
            });
    }
    #endregion
    #region App

    /// <summary>
    /// Builds one complete pipeline per entry in routers. Forwarded headers are applied first, on
    /// the outer app, so both branches see the corrected host and scheme.
    /// </summary>
    public void Configure(IApplicationBuilder outerApp, IWebHostEnvironment env)
    {
        // Cannot be a separate sub middleware (Use), because it is a middleware generating from callback Action delegation.
        outerApp.UseForwardedHeaders(); // configure forwarded headers according to ForwardedHeadersOptions, this should before the MapWhen middleware configuration

        // In app creation apps, all of api endpoints have a "/auth" in their path.
        // This is used to distinguish SHIP-API in app creation architecture.
        string[] routers = ["/auth", ""];
        foreach (string router in routers)
        {
            // Map moves a matched prefix into PathBase. "/auth" is registered first, so requests
            // under it take that branch and lose the prefix; all other requests fall through to
            // the "" branch. Neither branch hands a request on to the other.
            outerApp.Map(router, builder =>
            {
                if (env.IsDevelopment())
                {
                    builder.UseDeveloperExceptionPage();
                }
                else
                {
                    // Error status codes are re-run through "/error" inside the same branch,
                    // keeping the original status code.
                    builder.UseStatusCodePagesWithReExecute("/error");
                }
                builder.UseStaticFiles();
                builder.UseCors(c =>
                {
                    // If "CorsOrigins" is missing, the list is empty and no cross-origin caller is
                    // allowed. AllowCredentials needs explicit origins; it cannot be combined with
                    // allowing any origin.
                    c.WithOrigins(Configuration.GetSection("CorsOrigins").Get<string[]>() ?? [])
                    .AllowAnyHeader()
                    .AllowCredentials()
                    .AllowAnyMethod();
                });
                builder.UseRouting();
                // Session must be in place before authentication and the endpoints so that
                // handlers can read session data.
                builder.UseSession();

                builder.UseAuthentication();
                // Authorization needs the user set up by authentication, so this order matters.
                builder.UseAuthorization();

                builder.UseEndpoints(endpoints =>
                {
                    endpoints.MapControllers();
                    endpoints.MapDefaultControllerRoute();

                    endpoints.MapRazorPages();

                    // The gRPC service is mapped in both branches, so it is reachable with or
                    // without the "/auth" prefix.
                    endpoints.MapGrpcService<UserActivityBaseImpl>();
                });
            });
        }
    }
    #endregion

    #region Private

    /// <summary>
    /// For SendUserActivityJob this reads section "SendUserActivityJobOptions". If the section is
    /// absent, Get returns null and the shared default interval is used.
    /// </summary>
    private static int GetJobIntervalInMinutesScheduleFromConfiguration<T>(IConfiguration configuration)
    {
        var options = configuration.GetSection(typeof(T).Name + "Options").Get<ScheduledWorkerJobOptions>();
        return options?.IntervalInMinutes ?? ScheduledWorkerJobOptions.Default.IntervalInMinutes;
    }

    private static string GetLinkClientAddress(IConfiguration configuration)
    {
        // Throws when the key is missing, naming "linkClientAddress" as the parameter.
        return configuration["ServiceAddressOptions:LinkClientAddress"] ?? throw new ArgumentNullException("linkClientAddress", "The uri for LanvoTec client is not set.");
    }

    #endregion
}
