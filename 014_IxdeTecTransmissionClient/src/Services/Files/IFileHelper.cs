/*
 * File utilities: getting a file's length and removing it by path, and copying a PipeReader into a
 * file with a given buffer size, which returns a ulong.
 */
using System.IO.Pipelines;

namespace IxdeTec.Transmission.Client.Services.Files;

public interface IFileHelper
{
    ulong GetFileLength(string filePath);
    void RemoveFile(string filePath);
    Task<ulong> WriteToFile(PipeReader sourceReader,
        string destinationPath, int bufferSize, CancellationToken cancellationToken);
}
