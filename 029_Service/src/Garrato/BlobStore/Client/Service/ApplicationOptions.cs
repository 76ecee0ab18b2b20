/*
 * Declares the command-line options that CommandLineParser fills in. The options are a
 * console-mode flag, an upstream store URI, a chunk store base path and two batch sizes. All are
 * optional, and the nullable ones stay null when omitted. Application registers the parsed object
 * as a singleton.
 */
using CommandLine;

namespace Garrato.BlobStore.Client.Service;

public class ApplicationOptions
{
    /// <summary>
    /// Combined with the debugger check in Application.Run, this decides whether the process runs
    /// as a Windows service.
    /// </summary>
    [Option('c', "console", Required = false, Default = false, HelpText = "Define this flag if the application should be run in console mode")]
    public bool IsConsoleApplication { get; set; }
    
    [Option('u', "upstream", Required = false, Default = null, HelpText = "The upstream blob store to use")]
    public Uri? UpstreamBlobStore { get; set; }
    
    [Option('s', "chunkstore-basepath", Required = false, Default = null, HelpText = "The base path for the chunk store")]
    public string? ChunkStoreBasePath { get; set; }
    
    [Option('b', "transfer-chunk-batch-size", Required = false, Default = null, HelpText = "The size of the batch to transfer chunks in")]
    public int? TransferChunkBatchSize { get; set; }
    
    [Option('e', "chunk-existence-batch-size", Required = false, Default = null, HelpText = "The size of the batch to check chunk existence in")]
    public int? ChunkExistenceBatchSize { get; set; }
}
