/*
 * Supplies the shared --uri option for commands that talk to the blob store, defaulting to a local
 * server.
 */
using Spectre.Console.Cli;
using System.ComponentModel;

namespace Garrato.BlobStore.Cli.Settings;

public class ClientSettings : CommandSettings
{
    [Description("The URI of the blob store.")]
    [CommandOption("--uri")]
    [DefaultValue("http://localhost:5003")]
    public required Uri Uri { get; init; }
}
