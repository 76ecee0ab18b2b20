/*
 * Scans assemblies for concrete classes that derive directly from a closed AutoRegisterService.
 * Each match is registered as transient under that base type and under itself, so it resolves
 * either way.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Reflection;

namespace IxdeTec.Ship.Application;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAutoRegisterServices(this IServiceCollection services, params Assembly[] assemblies)
    {
        // With no assemblies given, the assembly that called this method is scanned.
        if (assemblies.Length == 0)
        {
            assemblies = new[] { Assembly.GetCallingAssembly(), };
        }

        foreach (var assembly in assemblies)
        {
            // Only the direct base type is checked, so a class deriving from another subclass is
            // skipped.
            var serviceTypes = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.BaseType != null && t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == typeof(AutoRegisterService<,>));

            foreach (var serviceType in serviceTypes)
            {
                var abstractType = serviceType.BaseType!.GetGenericArguments();
                var abstractGenericType = typeof(AutoRegisterService<,>).MakeGenericType(abstractType);

                // A class deriving from AutoRegisterService<Foo, Bar> is mapped from
                // AutoRegisterService<Foo, Bar>. If two classes share those arguments, resolving
                // the base type yields the one added later.
                services.AddTransient(abstractGenericType, serviceType);
                services.AddTransient(serviceType);
            }
        }

        return services;
    }
}
