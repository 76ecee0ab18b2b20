/*
 * Binds the BlobStore configuration section to options and registers them as one singleton for
 * injection.
 */
using Garrato.BlobStore.Configuration;

namespace Garrato.BlobStore.Client.Service.Configuration;

public static class BlobStoreExtensions
{
    public static IServiceCollection GetBlobStore(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var section = configuration.GetSection("BlobStore");
        // Get returns null when the section is missing, so defaults apply.
        var options = section.Get<BlobStoreOptions>() ?? new BlobStoreOptions();
        services.AddSingleton(options);
        return services;
    }
}
