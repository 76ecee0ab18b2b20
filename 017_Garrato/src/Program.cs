/*
 * Entry point that registers the CLI command tree with Spectre.Console.Cli and runs it on the
 * process arguments. The store and fetch commands sit at the top level. The sync, maintenance and
 * utilities branches group the rest, so those commands are invoked as two words, such as
 * "utilities list-blobs". The value returned by RunAsync becomes the process exit code.
 */
using Garrato.BlobStore.Cli.Commands;
using Garrato.BlobStore.Cli.Commands.Maintenance;
using Garrato.BlobStore.Cli.Commands.Utilities;
using Spectre.Console.Cli;

internal class Program
{
    private static async Task Main(string[] args)
    {
        var app = new CommandApp();
        app.Configure(configure =>
        {
            // WithDescription and WithExample only shape the generated help text; they do not
            // change how arguments are parsed.
            configure.AddCommand<StoreCommand>("store")
                .WithDescription("Store a file in the blob store.")
                .WithExample(["store", "file.txt"]);
            configure.AddCommand<FetchCommand>("fetch")
                .WithDescription("Fetch a file from the blob store.")
                .WithExample(["fetch", "-i", "12345678-1234-1234-1234-1234", "-o", "file.txt" ]);

            // Commands added inside a branch are reached only through the branch name, for example
            // "sync push -i <id>".
            configure.AddBranch("sync", sync =>
            {
                sync.AddCommand<Garrato.BlobStore.Cli.Commands.Sync.SyncPushCommand>("push")
                    .WithDescription("Push a file from the local blob store to the remote blob store.")
                    .WithExample(["sync", "push", "-i", "12345678-1234-1234-1234-1234"]);
                sync.AddCommand<Garrato.BlobStore.Cli.Commands.Sync.SyncPullCommand>("pull")
                    .WithDescription("Pull a file from the remote blob store to the local blob store.")
                    .WithExample(["sync", "pull", "-i", "12345678-1234-1234-1234-1234"]);
            });
            configure.AddBranch("maintenance", maintenance =>
            {
                maintenance.AddCommand<MaintenanceRecalculateChunksRefCount>("recalcrefcount")
                    .WithDescription("Recalculate chunk's reference count.")
                    .WithExample(["maintenance", "recalcrefcount"]);
                maintenance.AddCommand<MaintenanceRemoveZeroRefChunks>("removezerorefcount")
                    .WithDescription("Remove unused chunks with zero reference count.")
                    .WithExample(["maintenance", "removezerorefcount"]);
            });
            configure.AddBranch("utilities", utilities =>
            {
                utilities.AddCommand<HashOfHashCommand>("hoh")
                    .WithDescription("Get hash of hash.")
                    .WithExample(["hash", "-h", "value"]);
                utilities.AddCommand<ListBlobsCommand>("list-blobs")
                    .WithDescription("List blobs in the blob store.")
                    .WithExample(["list-blobs"]);
                utilities.AddCommand<ListChunksCommand>("list-chunks")
                    .WithDescription("List the chunks contained in a blob.")
                    .WithExample(["list-chunks", "-i", "12345678-1234-1234-1234-1234"]);
                utilities.AddCommand<VerifyBlobCommand>("verify-blob")
                    .WithDescription("Verify a blob.")
                    .WithExample(["verify-blob","-i", "12345678-1234-1234-1234-1234"]);
            });
        });
        // Main returns Task rather than Task<int>, so the exit code is passed through
        // Environment.ExitCode. The commands shown return 0, and list-chunks returns -1 when
        // writing its file fails.
        Environment.ExitCode = await app.RunAsync(args);
    }
}
