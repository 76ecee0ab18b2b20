using System;
using LanvoTec;
#if !NETFRAMEWORK
using LanvoTec.HostedServices;
using LanvoTec.Options;
using LanvoTec.Services.FetchVersionService;
#endif
using LanvoTec.Utils;
using MediatR;
#if !NETFRAMEWORK
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
#endif

namespace Microsoft.Extensions.DependencyInjection;
/// <summary>
/// Registration helpers for services that report to the platform.
/// </summary>
public static class IServiceCollectionExtensions
{
#if !NETFRAMEWORK
	public static IServiceCollection AddLanvoTecSwagger(this IServiceCollection services, Action<SwaggerOptions> options)
	{
		if (options == null)
		{
			throw new ArgumentNullException(nameof(options));
		}
		// The caller's delegate runs once here, and the SwaggerGen callback below reads the same
		// captured object when the generator options are built.
		SwaggerOptions opt = new SwaggerOptions();
		options(opt);
		services.AddSwaggerGen(delegate(SwaggerGenOptions sgo)
		{
			// Null Version becomes "v1" for both the document name and the info version. The UI
			// endpoint path is built from its own Version, so the two must agree.
			sgo.SwaggerDoc(opt.Version ?? "v1", new OpenApiInfo
			{
				Contact = new OpenApiContact
				{
					Name = "Garrato - Your LanvoTec at Sea",
					Email = "support@vendor.example",
					Url = new Uri("http://www.vendor.example"),
				},
				Description = opt.Description,
				Title = opt.Title,
				Version = opt.Version ?? "v1"
			});
			if (opt.XmlFilePath != null)
			{
				sgo.IncludeXmlComments(opt.XmlFilePath);
			}
			sgo.SchemaFilter<EnumSchemaFilter>();
		});
		return services;
	}

	/// <summary>
	/// The hosted reporter reads the service name, content root and assembly through
	/// ServiceOptions.
	/// </summary>
	public static IServiceCollection AddReportVersionToLanvoTecClient(this IServiceCollection services, string serviceName, string contentRoot, System.Reflection.Assembly assembly)
	{
		services.AddOptions<ServiceOptions>().Configure(delegate(ServiceOptions o)
		{
			o.ServiceName = serviceName;
			o.ContentRoot = contentRoot;
			o.Assembly = assembly;
		});
		services.AddHostedService<ReportVersionToLanvoTecClient>();
		services.AddScoped<IFetchVersion, FileFetchServiceVersion>();
		return services;
	}
#endif

	public static IServiceCollection AddPushLogsOnRequestFromServer(this IServiceCollection services)
	{
		services.AddHttpClient<LanvoTec.Services.ClientLoggingService.IClientLoggingService, LanvoTec.Services.ClientLoggingService.ClientLoggingService>().ConfigurePrimaryHttpMessageHandler(LanvoTec.Handlers.HttpClientHandlers.CompressionHandler)
			.AddHttpMessageHandler<LanvoTec.Handlers.AuthHandler>()
			.AddHttpMessageHandler<LanvoTec.Handlers.BrotliCompressionDelegatingHandler>();
		// Sets a process-wide flag, so it stays true for the whole process once this registration
		// has run.
		Features.RetrieveLogs = true;
		// On net48 these files are compiled into the program itself (007), whose own scan registers
		// the handlers; a second scan of that assembly would run each handler twice.
#if !NETFRAMEWORK
		services.AddMediatR((MediatRServiceConfiguration config) =>
		{
			// Scans this library's assembly, so the MediatR handlers defined here get registered.
			config.RegisterServicesFromAssembly(System.Reflection.Assembly.GetExecutingAssembly());
		});
#endif
		// Handlers added to the client pipeline must be registered themselves. Transient lifetime
		// gives each pipeline its own instance.
		services.AddTransient<LanvoTec.Handlers.BrotliCompressionDelegatingHandler>();
		services.AddTransient<LanvoTec.Handlers.AuthHandler>();
		return services;
	}
}
