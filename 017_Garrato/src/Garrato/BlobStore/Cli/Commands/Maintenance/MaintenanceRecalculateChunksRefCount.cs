/*
 * Rebuilds chunk reference counts on the blob store through a maintenance client, in three server
 * calls that must run in order. It first marks the counted chunks with a fixed negative value,
 * then increments counts once for each top key, then restores the marked chunks with that same
 * value. A progress bar tracks the three phases, and a summary with the counts and elapsed time is
 * printed afterwards.
 */
using Garrato.BlobStore.Cli.Settings;
using Garrato.BlobStore.Client;
using Humanizer;
using Spectre.Console;
using Spectre.Console.Cli;
using System.Diagnostics;

namespace Garrato.BlobStore.Cli.Commands.Maintenance;

public sealed class MaintenanceRecalculateChunksRefCount : AsyncCommand<ClientSettings>
{
    /// <summary>
    /// The same value goes to the first and the last call, so the restore step works on exactly the
    /// chunks the marking step set.
    /// </summary>
    private static readonly int _maintenanceChunkRefCount = -10_000;
    public override async Task<int> ExecuteAsync(CommandContext context, ClientSettings settings)
    {
        // With no URI the command throws before any client is created or any data changes.
        ArgumentNullException.ThrowIfNull(settings.Uri, nameof(settings.Uri));

        var mClient = ClientFactory.CreateMaintenanceClient(settings.Uri);

        int nonMaintenanceChunkCount = 0;
        int topKeyCount = 0;

        var stopwatch = new Stopwatch();
        stopwatch.Start();
        await AnsiConsole.Progress()
            .Columns(new TaskDescriptionColumn(), new ProgressBarColumn(), new PercentageColumn(), new ElapsedTimeColumn())
            .StartAsync(async (ctx) =>
            {
                int state = 0;
                var progress = ctx.AddTask("Removing zero reference count chunks", true, 3);

                // The returned number is printed later as the count of chunks affected.
                nonMaintenanceChunkCount = await mClient.SetNonMaintenanceChunksRefCountToAsync(_maintenanceChunkRefCount);

                progress.Value(state++);
                // This pass must run after the marking and before the restore; each top key adds
                // to the counts of its top-level chunks.
                await foreach (var topKey in mClient.GetAllTopKeyExternalKeysAsync())
                {
                    await mClient.IncrementTopLevelChunksRefCountAsync(topKey);
                    topKeyCount++;
                }

                progress.Value(state++);
                // The null-forgiving operator only silences a compiler warning and does nothing at
                // runtime.
                await mClient.UpdateMaintenanceChunkRefCountBackToNormalAsync(_maintenanceChunkRefCount)!;

                progress.Value(state++);
                progress.StopTask();
            });
        stopwatch.Stop();

        AnsiConsole.WriteLine("Finished recalculation of chunk's reference count.");
        AnsiConsole.WriteLine($"Amount of chunks affected: {nonMaintenanceChunkCount}.");
        AnsiConsole.WriteLine($"Amount of topkeys: {topKeyCount}.");
        AnsiConsole.WriteLine("Operation took " + stopwatch.Elapsed.Humanize(maxUnit: Humanizer.Localisation.TimeUnit.Week, minUnit: Humanizer.Localisation.TimeUnit.Millisecond) + ".");

        return 0;
    }
}
