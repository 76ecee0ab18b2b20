/*
 * Supplies an upstream blob store's Uri through one parameterless Resolve method.
 */
namespace Garrato.BlobStore.Client
{
    public interface IUpstreamBlobStoreResolver
    {
        Uri Resolve();
    }
}
