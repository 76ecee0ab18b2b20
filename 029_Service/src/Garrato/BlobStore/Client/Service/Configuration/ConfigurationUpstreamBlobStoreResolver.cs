using Garrato.BlobStore.Configuration;

namespace Garrato.BlobStore.Client.Service.Configuration;

/// <summary>
/// The upstream blob store as ConfigureBlobStoreService set it in BlobStoreOptions at start.
/// </summary>
public sealed class ConfigurationUpstreamBlobStoreResolver(BlobStoreOptions options) : IUpstreamBlobStoreResolver
{
    public Uri Resolve() => options.UpstreamBlobStore;
}
