// The part of SyncReturnValues that OneOf.SourceGenerator writes for [GenerateOneOf]; that package is
// not served, so it is written here by hand.
namespace Garrato.BlobStore.Client;

public partial class SyncReturnValues
{
    protected SyncReturnValues(OneOf.OneOf<(long TotalBytes, long BytesTransferred), SyncReport> _) : base(_) { }

    public static implicit operator SyncReturnValues((long TotalBytes, long BytesTransferred) _) => new(_);

    public static implicit operator SyncReturnValues(SyncReport _) => new(_);
}
