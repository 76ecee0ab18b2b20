/*
 * Starts the client as a web host that can also run as a Windows service. Main fixes the working
 * directory, parses an "--options" argument with System.CommandLine, and the command's action
 * builds and runs the web application. CreateWebApplicationAsync configures logging, Swagger,
 * options and OAuth2 token introspection against the configured access address. It then registers
 * the scoped and singleton services, database, hosted services, gRPC and HTTP clients, MediatR
 * handlers and controllers, and assembles the middleware pipeline. The introspection client id and
 * secret are only set after the host reports it has started, through a scoped client secret
 * service.
 */
using System.CommandLine;

using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.IcmActivity;
using IxdeTec.Transmission.Client.Extensions;
using IxdeTec.Transmission.Client.Grpc;
using IxdeTec.Transmission.Client.Services;
using IxdeTec.Transmission.Client.Services.Auth;
using IxdeTec.Transmission.Client.Services.Background.Channels;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.Files;
using IxdeTec.Transmission.Client.Services.Icm;
using IxdeTec.Transmission.Client.Services.Initialization.Db;
using IxdeTec.Transmission.Client.Services.Link.LinkConfigurationRetriever;
using IxdeTec.Transmission.Client.Services.LiveConnection;
using IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi;
using IxdeTec.Transmission.Client.Services.MemoryCache.TransmissionProtocol;
using IxdeTec.Transmission.Client.Services.ShipInternal.CarrierService;
using IxdeTec.Transmission.Client.Services.ShipInternal.ClientSecretService;
using IxdeTec.Transmission.Client.Services.ShipInternal.MailService;
using IxdeTec.Transmission.Client.Services.ShipInternal.ShipService;
using IxdeTec.Transmission.Client.Services.Transmission.Download;
using IxdeTec.Transmission.Client.Services.Transmission.Enhance;
using IxdeTec.Transmission.Client.Services.Transmission.Progress;
using IxdeTec.Transmission.Client.Services.Transmission.Services;
using IxdeTec.Transmission.Client.Services.Transmission.Upload;
using IxdeTec.Transmission.Client.Services.Transmission.Upload.Services;

using Client.Common.Extensions;
using Client.Common.Grpc;
using Client.Common.Services;
using LanvoTec.ClientNotification;
using LanvoTec.Common.ServiceInfo;
using LanvoTec.Serilog;

using IdentityModel.AspNetCore.OAuth2Introspection;

using MediatR;
using Mapster;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

using Serilog.Events;

using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;


namespace IxdeTec.Transmission.Client
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1050:Declare types in namespaces", Justification = "For easier access to Program from other projects.")]
	internal static class Program
	{
		/// <summary>
		/// Fallback capacity for the background task queue when "QueueCapacity" is missing or not
		/// an integer.
		/// </summary>
		const int _defaultQueueCapacity = 10;

		public static string ContentRootPath
		{
			get
			{
				// A service's working directory is not its install folder, so the executable's
				// directory is used there; everywhere else the current directory is taken as is.
				if (WindowsServiceHelpers.IsWindowsService())
				{
					// Throws when neither the main module nor its file name can be read, since
					// every relative path depends on this value.
					return Path.GetDirectoryName(Process.GetCurrentProcess()?.MainModule?.FileName) ?? throw new Exception("Could not get directory where this service is running");
				}

				return Directory.GetCurrentDirectory();
			}
		}

		public static async Task Main(string[] args)
		{
			// Runs before the host is built so that configuration files and relative paths resolve
			// next to the executable.
			Directory.SetCurrentDirectory(ContentRootPath);

			var applicationOptions = new Option<ApplicationOptions>("--options")
			{
				Description = "Application options."
			};

			RootCommand rootCommand = new("Transmission client")
			{
				applicationOptions
			};

			rootCommand.SetAction(async (parseResult, cancellationToken) =>
			{
				// GetValue gives null when "--options" is not supplied, and that null is passed on
				// unchanged; the builder still receives the full raw args.
				var options = parseResult.GetValue(applicationOptions);
				WebApplication app = await CreateWebApplicationAsync(args, options);
				await app.RunAsync(cancellationToken);
			});

			var parseResult = rootCommand.Parse(args);
			// The action, and with it the whole host lifetime, runs inside this call, so Main
			// returns only after the application stops.
			await parseResult.InvokeAsync();
		}

		static async Task<WebApplication> CreateWebApplicationAsync(string[] args, ApplicationOptions applicationOptions)
		{
			var builder = WebApplication.CreateBuilder(args);

			// This only takes effect when the process is actually started as a Windows service.
			builder.Host.UseWindowsService();
				builder.Host.UseLanvoTecLogging(config =>
				{
					// The registry value wins when present; otherwise plain logs go to "logs"
					// under the content root, while JSON logs always go there.
					string logPath = GetRegistryLogPath() ?? Path.Combine(ContentRootPath, "logs");

					config.ApplicationName = Assembly.GetEntryAssembly()?.GetName().Name ?? String.Empty;
					config.FileLoggingEnabled = true;
					config.FileLoggingFormat = Path.Combine(logPath, "IxdeTec-Transmission-Client-.log");
					config.FileLoggingRetainDays = 31;

					config.JsonFileLoggingEnabled = true;
					config.JsonFileLoggingFormat = Path.Combine(ContentRootPath, Path.Combine("logs", "json"), "IxdeTec-Transmission-Client-.log");

					// Do not log expected Grpc messages
					config.NamespaceFilters.Add("Grpc", LogEventLevel.Warning);
				});

			builder.Services.AddLanvoTecSwagger(options =>
			{
				options.Version = "v1";
				options.Title = "IxdeTec Transmission Client API";
				// The XML documentation file is expected beside the entry assembly with the same
				// name and an .xml extension.
				options.XmlFilePath = Path.ChangeExtension(Assembly.GetEntryAssembly()?.Location, "xml");
			});
			builder.Services.AddCustomOptions(builder.Configuration);

				builder.Services
					.AddAuthentication()
					.AddOAuth2Introspection("Bearer", options =>
						{
							// This callback runs when the named options are first built, not at
							// registration, so a missing address throws at that point rather than
							// at startup.
							var serviceOptions = builder.Configuration.GetSection("ServiceOptions").Get<ServiceOptions>();
							var accessClientAddress = serviceOptions?.AccessClientAddress
														?? throw new InvalidOperationException("AccessClientAddress is not configured");

							options.Authority = accessClientAddress;
							options.DiscoveryPolicy.RequireHttps = false;
							options.CacheDuration = TimeSpan.FromMinutes(30);
							options.IntrospectionEndpoint = $"{accessClientAddress}/connect/introspect";
							options.DiscoveryPolicy.ValidateIssuerName = false;
							options.DiscoveryPolicy.ValidateEndpoints = false;
							options.Events.OnAuthenticationFailed = context =>
							{
								// Return status code 500 for expected introspection errors caused be losing
								// the connection (fe. server is down) to preserve current
								// behaviour from the Access Client Core.
								// Otherwise just return identity with non-success set to true.
								var error = context.Error;
								// Only this exact prefix is matched; any other introspection
								// failure keeps the status the authentication pipeline sets.
								if (error != null && error.StartsWith("Error returned from introspection endpoint: No connection could be made because the target machine actively refused it."))
								{
									// OnStarting applies the 500 just before headers are sent, so
									// it replaces the challenge status written later in the same
									// request.
									context.Response.OnStarting(() =>
									{
										context.Response.StatusCode = 500;
										return Task.CompletedTask;
									});
								}

								return Task.CompletedTask;
							};
						});

				// Constructing the listener is enough to subscribe it to event sources; its
				// readings end up in static fields, so no reference is kept.
				new GrpcEventListener();

				// Scoped services exist once per request or per created scope, so code outside a
				// request must create a scope to resolve them.
				builder.Services.AddScoped<IDbInitializationService, DbInitializationService>();
				builder.Services.AddScoped<IRefreshService, RefreshService>();
				builder.Services.AddScoped<IAuthTokenRetriever, AuthTokenRetriever>();
				builder.Services.AddScoped<IShipService, ShipService>();
				builder.Services.AddScoped<ICarrierService, CarrierService>();
				builder.Services.AddScoped<IMailService, MailService>();
				builder.Services.AddScoped<IClientSecretService, ClientSecretService>();
				builder.Services.AddScoped<IShipApiLiveConnectionService, ShipApiLiveConnectionService>();
				builder.Services.AddScoped<IDownloadService, DownloadService>();
				builder.Services.AddScoped<IUploadService, UploadService>();
				builder.Services.AddScoped<IEnhanceService, EnhanceService>();
				builder.Services.AddScoped<IFileHelper, FileHelper>();
				builder.Services.AddScoped<ITransmissionApiClientRequestMetadataProvider, TransmissionApiClientRequestMetadataProvider>();
				builder.Services.AddScoped<IAvailableFileToDownloadRetriever, AvailableFileToDownloadRetriever>();
				builder.Services.AddScoped<IDownloadExecutor, DownloadExecutor>();
				builder.Services.AddScoped<IUploadExecutor, UploadExecutor>();
				builder.Services.AddScoped<IUploadStatusHandlerFactory, UploadStatusHandlerFactory>();
				builder.Services.AddScoped<ILiveConnectionHandlerFactory, LiveConnectionHandlerFactory>();
				builder.Services.AddScoped<IcmActivityStore>();
				builder.Services.AddScoped<IUploadStatusService, UploadStatusService>();
				builder.Services.AddScoped<ITransmissionStatusService, TransmissionStatusService>();
				builder.Services.AddScoped<IFilterService, FilterService>();
				// Singletons below are one instance shared by every request and background scope.
				builder.Services.AddSingleton<IClientStreamWriterWrapper<ClientRequest>, ClientRequestStreamWriterWrapper>();
				builder.Services.AddSingleton<IAvailableMailsChannel, AvailableMailsChannel>();
				builder.Services.AddSingleton<IBackgroundTaskQueue>(_ =>
				{
					// The factory runs on first resolution; for example "25" gives capacity 25,
					// while a missing value or "abc" gives 10.
					if (!int.TryParse(builder.Configuration.GetSection("QueueOptions")["QueueCapacity"], out int queueCapacity))
					{
						queueCapacity = _defaultQueueCapacity;
					}

					return new DefaultBackgroundTaskQueue(queueCapacity);
				});
				builder.Services.AddSingleton<ILinkConfigurationRetriever, LinkConfigurationRetriever>();
				builder.Services.AddSingleton<ITransmissionProtocolCache, TransmissionProtocolCache>();
				builder.Services.AddSingleton(TimeProvider.System);
				builder.Services.AddSingleton<DownloadCheck>();
				builder.Services.AddSingleton<TransferProgressTracker>();
				builder.Services.AddSingleton<IcmStatusReporter>();
				builder.Services.AddSingleton<IcmActivityLog>();
				// Forwarding to the registered singleton makes the hosted service and every
				// injected consumer share one instance; a plain AddHostedService would create a
				// second one.
				builder.Services.AddHostedService<IcmActivityLog>(sp => sp.GetRequiredService<IcmActivityLog>());
				builder.Services.AddSingleton<NetworkCheck>();

			builder.Services.AddCustomDbContext();
			builder.Services.AddHostedServices();
			builder.Services.AddGrpcClients();
			builder.Services.AddNamedHttpClients();

			builder.Services.AddMediatR(config =>
			{
				// Only request handlers defined in this assembly are discovered.
				config.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly());
			});

			builder.Services.AddClientNotification(options =>
			{
				// ClientNotification uses the name to create an API key for LanvoTec.
				options.ClientName = LanvoTecServices.GetClientNames("GarratoIxdeTecTransmission").FirstOrDefault();
				options.LanvoTecUrl = builder.Configuration.GetLinkClientAddress() + "/clientLink";
			});

			builder.Services.AddPushLogsOnRequestFromServer();

			builder.Services.AddReportVersionToLanvoTecClient("GarratoIxdeTecTransmission", ContentRootPath, Assembly.GetExecutingAssembly()!);

			builder.Services.AddControllers();

			var app = builder.Build();

			// Comes first so later middleware sees the forwarded scheme and host instead of the
			// proxy's.
			app.UseForwardedHeaders();

			app.UseExceptionHandler(c => c.Run(async context =>
			{
				// Message is null when no exception feature is available; the handler middleware
				// has already set status 500 before this runs.
				var exception = context.Features
						.Get<IExceptionHandlerPathFeature>()?.Error;

				var response = new { Message = exception?.Message };
				await context.Response.WriteAsJsonAsync(response);
			}));
			app.UseCors(x => x
				.SetIsOriginAllowed(_ => true)
				.AllowAnyHeader()
				.AllowCredentials()
				.AllowAnyMethod()
			);
			// Routing must precede authentication and authorization so that endpoint metadata such
			// as authorize attributes is known when they run.
			app.UseRouting();
			app.UseAuthentication();
			app.UseAuthorization();
			app.UseLanvoTecSwagger(config =>
			{
				config.RoutePrefix = "swagger";
			});
			app.MapControllers();

			// The callback is an async void delegate, so the try/catch keeps a failure from
			// escaping and ending the process; it runs once, after startup.
			app.Lifetime.ApplicationStarted.Register(async () =>
			{
				try
				{
					await ConfigureOAuth2IntrospectionOptions(app.Services);
				}
				catch (Exception e)
				{
					app.Logger.LogError(e, "Failed to configure OAuth2 introspection.");
				}
			});

			return app;
		}

		static async Task ConfigureOAuth2IntrospectionOptions(IServiceProvider serviceProvider)
		{
			// The client secret service is scoped, so a scope is created here and disposed when
			// the method ends.
			using var scope = serviceProvider.CreateScope();
			var clientSecretService = scope.ServiceProvider.GetRequiredService<IClientSecretService>();

			var introspectionOptions = serviceProvider.GetRequiredService<IOptionsMonitor<OAuth2IntrospectionOptions>>();
			// IOptionsMonitor.Get returns the cached instance for the "Bearer" scheme, so changing
			// it affects what the introspection handler reads on later requests.
			var options = introspectionOptions.Get("Bearer");
			options.ClientId = "emailclient";

			// The client id is assigned first because the secret is requested for that id, with a
			// 30 second TimeSpan passed along.
			var clientSecret = await clientSecretService.GetClientSecretAsync(options.ClientId, CancellationToken.None, TimeSpan.FromSeconds(30));
			options.ClientSecret = clientSecret;
		}

		static string? GetRegistryLogPath()
		{
			bool isOsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
			// Returning null on other platforms makes the caller fall back to the logs folder
			// under the content root.
			if (!isOsWindows)
			{
				return null;
			}

			// Yields null when the key or value is absent, which also triggers the fallback.
			string? dgsDir = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARRATO\\DGS\\", "LogDir", null)?.ToString();
			return dgsDir;
		}
	}
}
