using Grpc.Core;
using IxdeTec.Client.Shared.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using static IxdeTec.Client.KestrelPort.KestrelPort;

namespace IxdeTec.Client.Shared.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers a gRPC client whose address is the ServiceAddressOptions entry named
    /// <paramref name="addressName"/>, read when the client is first created.
    /// </summary>
    public static IServiceCollection ConfigureGrpcClient<TClient>(this IServiceCollection services, string addressName)
        where TClient : ClientBase
    {
        var property = GetAddressProperty(addressName);
        services.AddGrpcClient<TClient>((provider, options) =>
            options.Address = new Uri(GetAddress(provider, property)));
        return services;
    }

    /// <summary>
    /// Registers a typed HttpClient whose base address is the ServiceAddressOptions entry named
    /// <paramref name="addressName"/>.
    /// </summary>
    public static IServiceCollection ConfigureHttpClient<TInterface, TImplementation>(this IServiceCollection services,
        string addressName)
        where TInterface : class
        where TImplementation : class, TInterface
    {
        var property = GetAddressProperty(addressName);
        services.AddHttpClient<TInterface, TImplementation>((provider, client) =>
            client.BaseAddress = new Uri(GetAddress(provider, property)));
        return services;
    }

    /// <summary>Binds <typeparamref name="TOptions"/> to a configuration section, chainable like the registrations above.</summary>
    public static IServiceCollection Configure<TOptions>(this IServiceCollection services, IConfigurationSection configuration)
        where TOptions : class
    {
        return OptionsConfigurationServiceCollectionExtensions.Configure<TOptions>(services, configuration);
    }

    /// <summary>
    /// Binds the Kestrel endpoint "KestrelListenUrl" to the port that the Ship API keeps for
    /// <paramref name="serverName"/>. Needs a KestrelPort client and a CustomConfigurationSource.
    /// </summary>
    public static IServiceCollection AddHostedServiceForKestrelPortUpdate(this IServiceCollection services,
        string serverName)
    {
        services.AddHostedService(provider => new KestrelPortUpdateService(serverName,
            provider.GetRequiredService<KestrelPortClient>(),
            provider.GetRequiredService<IConfiguration>(),
            provider.GetRequiredService<ILogger<KestrelPortUpdateService>>()));
        return services;
    }

    private static System.Reflection.PropertyInfo GetAddressProperty(string addressName) =>
        typeof(ServiceAddressOptions).GetProperty(addressName)
        ?? throw new ArgumentException($"ServiceAddressOptions has no entry {addressName}", nameof(addressName));

    private static string GetAddress(IServiceProvider provider, System.Reflection.PropertyInfo property) =>
        (string)property.GetValue(provider.GetRequiredService<IOptions<ServiceAddressOptions>>().Value);
}
