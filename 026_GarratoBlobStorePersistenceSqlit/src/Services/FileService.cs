using Garrato.BlobStore.Persistence.Sqlite.Providers;
using OneOf;
using OneOf.Types;
using System.Buffers;

namespace Garrato.BlobStore.Persistence.Sqlite.Services;

public class FileService : IFileService
{
    public OneOf<MemoryBuffer, Error<string>> GetChunk(string path, long offset, int length)
    {
        // The pool may hand back a larger block than requested, so the length travels with
        // MemoryBuffer. On success the rented memory belongs to the MemoryBuffer, and every
        // failure path disposes it here.
        var memory = MemoryPool<byte>.Shared.Rent(length);
        path = RewritePath(path);
        try
        {
            // FileShare.ReadWrite lets this read open the file while WriteChunk holds it open for
            // appending.
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 32768))
            {
                fileStream.Seek(offset, SeekOrigin.Begin);

                var resultLength = fileStream.Read(memory.Memory.Span.Slice(0, length));
                // A single read that returns fewer bytes than requested, such as past end of file,
                // is reported as an error and not retried.
                if (resultLength != length)
                {
                    memory.Dispose();
                    return new Error<string>($"Failed to read the requested length. Expected {length} but got {resultLength}");
                }

                return new MemoryBuffer(memory, length);
            }
        }
        catch (Exception ex)
        {
            memory.Dispose();

            return new Error<string>(ex.Message);
        }
    }

    public async Task<OneOf<MemoryBuffer, Error<string>>> GetChunkAsync(string path, long offset, int length)
    {
        var memory = MemoryPool<byte>.Shared.Rent(length);
        path = RewritePath(path);
        try
        {
            await using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 32768))
            {
                fileStream.Seek(offset, SeekOrigin.Begin);

                var resultLength = await fileStream.ReadAsync(memory.Memory.Slice(0, length));
                if (resultLength != length)
                {
                    memory.Dispose();
                    return new Error<string>($"Failed to read the requested length. Expected {length} but got {resultLength}");
                }

                return new MemoryBuffer(memory, length);
            }
        }
        catch (Exception ex)
        {
            memory.Dispose();

            return new Error<string>(ex.Message);
        }
    }

    private static string RewritePath(string path)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            // Convert backslashes to forward slashes
            path = path.Replace('\\', '/');
            if (path.StartsWith("./"))
            {
                // Drops a leading "./" so the path stays relative to the working directory.
                path = path.Substring(2, path.Length - 2);
            }
        }

        return path;
    }

    public OneOf<long, Error<string>> WriteChunk(string path, ReadOnlyMemory<byte> data)
    {
        try
        {
            // FileShare.Read allows readers to keep reading while this append runs.
            using (var fileStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                // Seeks to the end so every write appends. The position before writing is returned
                // as the chunk's offset, for a later GetChunk.
                fileStream.Seek(0, SeekOrigin.End);

                var offset = fileStream.Position;

                fileStream.Write(data.Span);
                return offset;
            }
        }
        catch (Exception ex)
        {
            return new Error<string>(ex.Message);
        }
    }

    public OneOf<Success, Error<string>> EnsureFolderExists(string path)
    {
        try
        {
            // Takes the parent of a file path. If there is no parent, DirectoryInfo throws, and
            // the exception is returned as an error.
            var directoryInfo = new DirectoryInfo(Path.GetDirectoryName(path) ?? string.Empty);
            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
            }

            return default(Success);
        }
        catch (Exception ex)
        {
            return new Error<string>(ex.Message);
        }
    }
    
    public long CheckAvailableFreeSpace(string filePath)
    {
        // Get the root drive
        var fullPath = Path.GetFullPath(filePath);
        var driveLetter = Path.GetPathRoot(fullPath);

        if (string.IsNullOrEmpty(driveLetter))
        {
            return -1; // Unable to determine the drive
        }

        var driveInfo = new DriveInfo(driveLetter);

        // -1 means the free space is unknown, either because the root cannot be found or the drive
        // is not ready.
        return driveInfo.IsReady ? driveInfo.AvailableFreeSpace : -1;
    }

    public void Copy(string fromFilePath, string toFilePath)
    {
        // Throws if the destination already exists.
        File.Copy(fromFilePath, toFilePath);
    }

    public void CopyWithoutParts(string sourceFilePath, string destFilePath, IList<ChunkPositionDto> partsToOmit)
    {
        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException("Source file not found.", sourceFilePath);
        }

        const int BufferSize = 10 * 1024 * 1024; // 10 MB buffer, adjust according to available memory

        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            using var sourceStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read);
            // FileMode.Create overwrites any existing destination file.
            using var destStream = new FileStream(destFilePath, FileMode.Create, FileAccess.Write);

            foreach (var omittedPart in partsToOmit.OrderBy(c => c.Offset))
            {
                // Copies the bytes between the current read position and the start of the next
                // omitted part. The parts are sorted by offset so this count is never negative.
                // For example, at position 0 with a part at offset 100 and length 20, it copies
                // 100 bytes and then skips to 120.
                CopyPart(sourceStream, destStream, omittedPart.Offset - sourceStream.Position, buffer);

                sourceStream.Seek(omittedPart.Length, SeekOrigin.Current);
            }

            // Passes the full file length as an upper bound. CopyPart stops at end of file, so
            // this copies whatever remains after the last omitted part.
            CopyPart(sourceStream, destStream, sourceStream.Length, buffer);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private void CopyPart(FileStream sourceStream, FileStream destStream, long bytesToCopy, byte[] buffer)
    {
        while (bytesToCopy > 0)
        {
            // The cast is safe because the Math.Min result is never larger than buffer.Length,
            // which is an int.
            var bytesRead = sourceStream.Read(buffer, 0, (int)Math.Min(buffer.Length, bytesToCopy));
            if (bytesRead == 0)
                break; // End of file

            destStream.Write(buffer, 0, bytesRead);
            bytesToCopy -= bytesRead;
        }
    }

    public void Create(string filePath)
    {
        // The stream is disposed at once so the file handle is not left open.
        File.Create(filePath).Dispose();
    }

    public void Delete(string filePath)
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    public string[] ListFiles(string path, string pattern, bool includeSubdirectories = true)
    {
        if (Path.Exists(path))
        {
            return Directory.GetFiles(path, pattern, includeSubdirectories
                ? SearchOption.AllDirectories
                : SearchOption.TopDirectoryOnly);
        }

        // A missing path gives an empty list instead of an exception.
        return Array.Empty<string>();
    }
}
