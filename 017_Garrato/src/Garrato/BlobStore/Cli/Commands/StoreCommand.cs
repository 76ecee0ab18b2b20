/*
 * Uploads either a single file or every file in a directory to the blob store and prints the
 * deduplication report for each one. With --sync, it also pushes each stored blob and times the
 * push separately. ExecuteAsync inspects the path's attributes to choose HandleFile or
 * HandleFolder. Both paths end in StoreFileWithProgress, which creates its own client per file and
 * streams the file up. For directories, up to Parallelism files run at once, so console lines from
 * different files can interleave.
 */
using System.ComponentModel;
using System.Diagnostics;
using Garrato.BlobStore.Cli.Settings;
using Humanizer;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands;

public class StoreSettings : ClientSettings
{
    [CommandArgument(0, "<FilePath>")]
    [Description("The file to store.")]
    public string Path { get; init; }

    /// <summary>
    /// Selects SearchOption.AllDirectories instead of TopDirectoryOnly in HandleFolder.
    /// </summary>
    [CommandOption("--recursive")]
    [Description("Recursively store files in directories. Only applies if the path is a directory")]
    public bool Recursive { get; init; }

    [CommandOption("--sync")]
    [Description("Sync the file after storing.")]
    public bool Sync { get; init; }

    /// <summary>
    /// Becomes MaxDegreeOfParallelism. The default of 1 stores files one after another, -1 removes
    /// the limit, and 0 or below -1 makes ParallelOptions throw ArgumentOutOfRangeException.
    /// </summary>
    [CommandOption("--parallelism")]
    [Description("The number of parallel operations to perform. Default is 1. Only applies if the path is a directory.")]
    public int Parallelism { get; init; } = 1;
}

public sealed class StoreCommand : AsyncCommand<StoreSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, StoreSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings.Uri);
        ArgumentNullException.ThrowIfNull(settings.Path);

        // File.GetAttributes throws if the path does not exist, so a missing path fails here
        // before any client is created.
        if (File.GetAttributes(settings.Path).HasFlag(FileAttributes.Directory))
            await HandleFolder(settings);
        else
            await HandleFile(settings);

        return 0;
    }

    private async Task HandleFile(StoreSettings settings)
    {
        var fileInfo = new FileInfo(settings.Path);
        await StoreFileWithProgress(settings, fileInfo);
    }

    private async Task HandleFolder(StoreSettings settings)
    {
        var directoryInfo = new DirectoryInfo(settings.Path);

        var po = new ParallelOptions()
        {
            MaxDegreeOfParallelism = settings.Parallelism
        };

        await Parallel.ForEachAsync(directoryInfo.EnumerateFiles("*.*", settings.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly), po, async (fileInfo, _) =>
        {
            await StoreFileWithProgress(settings, fileInfo);
        });
    }

    private static async Task StoreFileWithProgress(StoreSettings settings, FileInfo fileInfo)
    {
        var s = new Stopwatch();
        s.Start();

        // A client is created per file, so parallel uploads never share a channel.
        var client = ClientFactory.CreateClient(settings.Uri!);

        AnsiConsole.MarkupLine($"Storing file [yellow]{Markup.Escape(fileInfo.FullName)}[/] ({fileInfo.Length.Bytes()}).");

        await using var stream = fileInfo.OpenRead();

        var report = await client.StoreFile(stream, Guid.NewGuid());

        AnsiConsole.MarkupLine(
            $"Stored file [yellow]{Markup.Escape(fileInfo.FullName)}[/] ({fileInfo.Length.Bytes()}). Operation took [yellow]{s.Elapsed.Humanize(precision: 1)}[/]");

        if (settings.Sync)
        {
            AnsiConsole.MarkupLine($"Syncing file [yellow]{Markup.Escape(fileInfo.FullName)}[/] ({fileInfo.Length.Bytes()}).");
            // The timer is reset here so the sync time is measured apart from the store time.
            s.Reset();
            s.Start();

            // The stream is drained only to run the push to its end; its items are ignored.
            await foreach (var _ in client.Push(report.BlobStoreId, Guid.NewGuid(), false))
            {
                // Do nothing
            }

            s.Stop();

            AnsiConsole.MarkupLine(
                $"Synced file [yellow]{Markup.Escape(fileInfo.FullName)}[/] ({fileInfo.Length.Bytes()}). Operation took [yellow]{s.Elapsed.Humanize(precision: 1)}[/]");
        }

        s.Stop();

        if (report is not null)
        {
            AnsiConsole.MarkupLine($"Blob store Id: [green]{report.BlobStoreId}[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.WriteLine("TotalSize: " + report.TotalSize.Bytes().Humanize());
            AnsiConsole.WriteLine("DuplicatedBytes: " + report.DuplicatedBytes.Bytes().Humanize());
            AnsiConsole.WriteLine("StoredSize: " + report.StoredSize.Bytes().Humanize());
            AnsiConsole.WriteLine($"TotalChunks: {report.TotalChunks:N0}");
            AnsiConsole.WriteLine($"DuplicatedChunks: {report.DuplicatedChunks:N0}");
            AnsiConsole.WriteLine($"StoredChunks: {report.StoredChunks:N0}");
            AnsiConsole.WriteLine();
        }
    }
}
