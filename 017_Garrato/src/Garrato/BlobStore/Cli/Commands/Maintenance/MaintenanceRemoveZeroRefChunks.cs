/*
 * Removes chunks with a zero reference count by making one call to the maintenance client, then
 * prints how many chunks were removed and how long it took. The progress display shows only the
 * description and the elapsed time, so the task works as a spinner-like timer rather than a
 * measured bar.
 */
using Garrato.BlobStore.Cli.Settings;
using Garrato.BlobStore.Client;
using Humanizer;
using Spectre.Console;
using Spectre.Console.Cli;
using System.Diagnostics;

namespace Garrato.BlobStore.Cli.Commands.Maintenance;

public sealed class MaintenanceRemoveZeroRefChunks : AsyncCommand<ClientSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ClientSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings.Uri, nameof(settings.Uri));

        var mClient = ClientFactory.CreateMaintenanceClient(settings.Uri);

        int removedChunksCount = 0;

        var stopwatch = new Stopwatch();
        stopwatch.Start();
        await AnsiConsole.Progress()
            .Columns(new TaskDescriptionColumn(), new ElapsedTimeColumn())
            .StartAsync(async (ctx) =>
            {
                var fetchProgress = ctx.AddTask("Removing zero reference count chunks", true, 100);
                // All the removal happens on the server side; the client only receives the count.
                removedChunksCount = await mClient.RemoveZeroRefCountChunksAsync();
                fetchProgress.StopTask();
            });
        stopwatch.Stop();

        AnsiConsole.WriteLine("Finished removal of zero reference count chunks.");
        AnsiConsole.WriteLine($"Removed {removedChunksCount} chunks.");
        // Humanizer prints the elapsed time in units from milliseconds up to weeks.
        AnsiConsole.WriteLine("Operation took " + stopwatch.Elapsed.Humanize(maxUnit: Humanizer.Localisation.TimeUnit.Week, minUnit: Humanizer.Localisation.TimeUnit.Millisecond) + ".");

        return 0;
    }
}
