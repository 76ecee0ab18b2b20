namespace Garrato.BlobStore.Persistence.Sqlite.Providers;

/// <summary>
/// Where one stored chunk lives inside its container.
/// </summary>
public sealed class ChunkPositionDto
{
    /// <summary>
    /// Sha256 hash of data. 32 bytes.
    /// </summary>
    public string Hash { get; init; } = "";

    /// <summary>
    /// virtual path (not file path)
    /// i.e. to handle versioning of different containers.
    /// and for mssql: /server/instance/dir/filename.ext where filename.ext is the actual file position
    /// </summary>
    public string PartialPathToContainer { get; init; } = "";

    /// <summary>
    /// The position of the chunk within file on disk. 
    /// </summary>
    public long Offset { get; init; }
    
    /// <summary>
    /// length of data in chunk file. May be less if compressed and/or encrypted
    /// </summary>
    public int Length { get; init; }
    
    /// <summary>
    /// uncompressed and unencrypted length 
    /// </summary>
    public int ChunkLength { get; init; }
    
    /// <summary>
    /// Null while the chunk is live; kept as a string like the other stored times.
    /// </summary>
    public string? DeleteTime { get; init; }
}
