/*
 * Abstract settings base that adds an optional blob store id (-i) and a --force switch to the
 * shared --uri option.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Settings;

public abstract class SyncSettings : ClientSettings
{
    [Description("The blob store id of the file to synchronize.")]
    [CommandOption("-i|--blob-store-id")]
    public Guid? BlobId { get; init; }

    [Description("Force a full sync.")]
    [CommandOption("--force")]
    public bool Force { get; init; }
}
