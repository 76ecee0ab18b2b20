/*
 * Provides file operations for downloads: reading a file's length, streaming a pipe's content onto
 * the end of a file, and deleting a file. WriteToFile makes sure the configured download directory
 * exists, then copies through a pooled buffer until the reader reports end of data or cancellation
 * is requested. The reader is always completed and the buffer returned afterwards. Errors are
 * logged and rethrown to the caller.
 */
using System.Buffers;
using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using Client.Common.Utils;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Services.Checksum;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.Files;

public class FileHelper : IFileHelper
{
    private readonly DownloadFilesOptions _downloadFilesOptions;
    private readonly ILogger<FileHelper> _logger;

    public FileHelper(
        IOptions<DownloadFilesOptions> downloadFilesOptions,
        ILogger<FileHelper> logger)
    {
        _downloadFilesOptions = downloadFilesOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// A missing file returns 0, the same as an empty file, so callers cannot tell the two apart
    /// here.
    /// </summary>
    public ulong GetFileLength(string filePath)
    {
        var info = new FileInfo(filePath);
        
        if (!info.Exists)
        {
            return 0;
        }

        return (ulong) info.Length;
    }

    public async Task<ulong> WriteToFile(
        PipeReader sourceReader,
        string destinationPath,
        int bufferSize,
        CancellationToken cancellationToken)
    {
        // This creates the configured download directory, not necessarily the directory of
        // destinationPath.
        FSHelper.EnsureDirectoryCreated(_downloadFilesOptions.DownloadDirectoryFullPath);
        
        ulong bytesWritten = 0;
        var buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
        // ArrayPool may hand back a larger array, so the segment limits each read to exactly
        // bufferSize bytes.
        var bufferSegment = new ArraySegment<byte>(buffer, 0, bufferSize);
        
        _logger.LogInformation("[{ClassName}] Starting writing to file: {Path}", nameof(FileHelper), destinationPath);

        // FileMode.Append keeps existing content and writes after it. The returned count covers
        // only the bytes written by this call, not the final file size.
        await using var fileStream = new FileStream(destinationPath, FileMode.Append, FileAccess.Write, FileShare.None, 4096, true);
        
        try
        {
            // A cancelled token usually surfaces as OperationCanceledException from ReadAsync or
            // WriteAsync. That exception is logged and rethrown like any other, so only the
            // pre-read check exits quietly.
            while (!cancellationToken.IsCancellationRequested)
            {
                var read = await sourceReader.AsStream().ReadAsync(bufferSegment, cancellationToken);
                if (read == 0)
                {
                    break;
                }

                await fileStream.WriteAsync(bufferSegment.Array.AsMemory(0, read), cancellationToken);
                bytesWritten += (ulong) read;
            }
        }
        catch (Exception e)
        {
            _logger.LogError("[{ClassName}] Exception appeared during writing to file: {Path}. Details: {Exception}", nameof(FileHelper), destinationPath, e);
            throw;
        }
        finally
        {
            // The reader is completed on both success and failure, so the caller must not read
            // from it after this method.
            await sourceReader.CompleteAsync();
            ArrayPool<byte>.Shared.Return(buffer);
        }
        
        _logger.LogInformation( "[{ClassName}] Writing to file: {Path} ended with success. Bytes written: {BytesWritten}", nameof(FileHelper), destinationPath, bytesWritten);

        return bytesWritten;
    }
    

    public void RemoveFile(string filePath)
    {
        try
        {
            _logger.LogInformation("[{ClassName}] Starting removing file: {Path}", nameof(FileHelper), filePath);
            
            // A missing file is not an error; the "Removed" log line is still written.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            
            _logger.LogInformation("[{ClassName}] Removed file: {Path}", nameof(FileHelper), filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError("[{ClassName}] Exception appeared during removing file: {Path}, ex: {Ex}", nameof(FileHelper), filePath, ex);
            throw;
        }
    }
}
