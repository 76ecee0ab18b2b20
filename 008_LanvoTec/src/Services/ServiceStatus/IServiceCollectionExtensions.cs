/*
 * Registers scoped status reporting for status type T. It stores the service name in a static that
 * ServiceStatusService reads, and a later call replaces that name.
 */
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Services.ServiceStatus;

public static class IServiceCollectionExtensions
{
	public static IServiceCollection AddServiceStatusReporting<T>(this IServiceCollection services, string serviceName) where T : class
	{
		services.AddScoped<IServiceStatusService<T>, ServiceStatusService<T>>();
		ServiceStatusServiceConstants.ServiceName = serviceName;
		return services;
	}
}
