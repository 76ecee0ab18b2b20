/*
 * Source-generated logging extension that writes a Debug message with event id 1 about uploading a
 * chunk for an upload id.
 */
using Microsoft.Extensions.Logging;

#pragma warning disable CS1591
#nullable enable

namespace Client.Common.Serilog
{
    public static partial class LoggerMessageTemplates
    {
        [LoggerMessage(1, LogLevel.Debug,
            "[{ClassName}] Uploading Chunk: {ChunkNumber} for UploadId: {UploadId}")]
        public static partial void LogUploadedChunkInfo(this ILogger logger, string className, string chunkNumber,
            string uploadId);
    }
}
