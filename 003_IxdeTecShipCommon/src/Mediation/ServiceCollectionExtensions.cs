/*
 * Registers the Dispatcher, then uses reflection over the given assemblies to register every
 * concrete class as a transient service for each closed IRequestHandler<,> interface it
 * implements.
 */
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace IxdeTec.Ship.Common.Mediation;

public static class ServiceCollectionExtensions
{
	public static IServiceCollection AddDispatcher(this IServiceCollection services, params Assembly[] assemblies)
	{
		// TryAdd keeps a dispatcher registered earlier, so repeated calls do not replace it.
		services.TryAddScoped<IDispatcher, Dispatcher>();

		foreach (var a in assemblies)
		{
			foreach (var t in a.GetTypes().Where(static t => t is { IsClass: true, IsAbstract: false }))
			{
				// Handlers written against the one-argument IRequestHandler<T> are found here too,
				// because GetInterfaces includes the inherited IRequestHandler<T, Unit>.
				foreach (var i in t.GetInterfaces().Where(static i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequestHandler<,>)))
				{
					services.AddTransient(i, t);
				}
			}
		}

		return services;
	}
}
