/*
 * Abstracts file access for chunk container files. Reads, writes and folder creation return OneOf
 * results that carry an Error<string> instead of a value. Copy, Create and Delete return nothing.
 */
using OneOf;
using OneOf.Types;
using Garrato.BlobStore.Persistence.Sqlite.Providers;

namespace Garrato.BlobStore.Persistence.Sqlite.Services;

public interface IFileService
{
    OneOf<MemoryBuffer, Error<string>> GetChunk(string path, long offset, int length);
    OneOf<Success, Error<string>> EnsureFolderExists(string path);
    /// <summary>
    /// On success the long result is returned to the caller, and a failure comes back as
    /// Error&lt;string&gt;.
    /// </summary>
    OneOf<long, Error<string>> WriteChunk(string path, ReadOnlyMemory<byte> data);
    long CheckAvailableFreeSpace(string sourceFilePath);
    void Copy(string fromFilePath, string toFilePath);
    /// <summary>
    /// Copies a container while skipping the byte ranges described by the given chunk positions.
    /// </summary>
    void CopyWithoutParts(string sourceFilePath, string destFilePath, IList<ChunkPositionDto> partsToOmit);
    void Create(string filePath);
    void Delete(string sourceFilePath);
    string[] ListFiles(string path, string pattern, bool includeSubdirectories);
    Task<OneOf<MemoryBuffer, Error<string>>> GetChunkAsync(string path, long offset, int length);
}
