namespace Garrato.BlobStore.Persistence.Sqlite.Providers;

/// <summary>
/// Top-level record mapping an external Guid to an internal blob key and its lifecycle times.
/// </summary>
public sealed class TopKeyInformationDto
{
    /// <summary>
    /// External Guid serialized as 16 bytes array
    /// </summary>
    public byte[] ExternalKey { get; init; } = [];

    /// <summary>
    /// Internal primary key, 32 bytes random
    /// </summary>
    public string BlobKey { get; init; } = "";

    /// <summary>
    /// Creation time, Iso string
    /// </summary>
    public string CreateTime { get; init; } = "";

    /// <summary>
    /// Time last touch. Delete/undelete/refresh. Iso string
    /// </summary>
    public string LastAccessTime { get; init; } = "";
    /// <summary>
    /// Level of the blob entry; the values are not interpreted here.
    /// </summary>
    public short BlobLevel { get; init; }

    /// <summary>
    /// Iso string. 
    /// </summary>
    public string? DeleteTime { get; init; }

    /// <summary>
    /// Total length of all chunks. Used primarily for unchunked files. Can be null if not yet assigned an immutable value.
    /// </summary>
    public long? AssumedLength { get; init; }

    /// <summary>
    /// Customer supplied Json
    /// </summary>
    public string? UserProperty { get; init; }
}
