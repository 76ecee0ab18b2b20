/*
 * Maps a ServiceDependency value to that service's address string. AppsServerApi is looked up
 * asynchronously through the link configuration retriever, IxdeTecShipApi and AccessClient are
 * read from the bound ServiceOptions, and any other value throws ArgumentOutOfRangeException.
 */
namespace IxdeTec.Transmission.Client.Extensions;

using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Services.Link.LinkConfigurationRetriever;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

public static class ServiceDependencyExtensions
{
    public static async Task<string> ToUriAddress(this ServiceDependency dependency,
        IServiceProvider serviceProvider)
    {
        var serviceOptions = serviceProvider.GetRequiredService<IOptions<ServiceOptions>>();
        // Both services are resolved from the provider passed in, even when the dependency does
        // not need the retriever.
        var retriever = serviceProvider.GetRequiredService<ILinkConfigurationRetriever>();

        ArgumentNullException.ThrowIfNull(serviceOptions.Value);

        return dependency switch
        {
            ServiceDependency.AppsServerApi => await retriever.RetrieveServerAddressAsync(),
            ServiceDependency.IxdeTecShipApi => serviceOptions.Value.IxdeTecShipApiAddress,
            ServiceDependency.AccessClient => serviceOptions.Value.AccessClientAddress,
            _ => throw new ArgumentOutOfRangeException(nameof(dependency), dependency, null)
        };
    }
}
