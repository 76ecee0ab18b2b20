/*
 * Downloads one blob to a local file and reports its size and how long the transfer took. The blob
 * is chosen either by blob store id or by a top key plus level. When both are given, the id is
 * used. Any existing output file is deleted before the blob is streamed into it.
 */
using System.ComponentModel;
using System.Diagnostics;
using Garrato.BlobStore.Cli.Settings;
using Humanizer;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands;

/// <summary>
/// If BlobId is absent, both TopKey and TopLevel must be set. A missing TopLevel makes .Value throw
/// InvalidOperationException in ExecuteAsync.
/// </summary>
public class FetchSettings : ClientSettings
{
    [Description("The blob store id of the file to fetch")]
    [CommandOption("-i|--blob-store-id")]
    public Guid? BlobId { get; init; }

    [Description("The top key of the blob to be fetched.")]
    [CommandOption("-k|--top-key")]
    public string? TopKey { get; init; }

    [Description("The top level of the blob to be fetched.")]
    [CommandOption("-l|--top-level")]
    public short? TopLevel { get; init; }

    [Description("The location where to store the file.")]
    [CommandOption("-o|--output")]
    public FileInfo? Output { get; init; }
}

public sealed class FetchCommand : AsyncCommand<FetchSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, FetchSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings.Uri);
        ArgumentNullException.ThrowIfNull(settings.Output);

        var client = ClientFactory.CreateClient(settings.Uri);

        var s = new Stopwatch();
        s.Start();

        // OpenOrCreate does not truncate, so deleting the file first stops a shorter blob from
        // leaving the old file's trailing bytes behind.
        if (settings.Output.Exists)
            settings.Output.Delete();

        await using var stream = settings.Output.Open(FileMode.OpenOrCreate, FileAccess.Write);
        if (settings.BlobId != null) 
            await client.FetchFile(stream, settings.BlobId.Value, Guid.NewGuid());
        else
            await client.FetchFile(stream, settings.TopKey!, settings.TopLevel!.Value, Guid.NewGuid());

        // The timer stops before the final flush, so the reported time covers the fetch itself.
        s.Stop();

        // Output.Length is read from this FileInfo, which holds the state captured before the
        // write, so it is refreshed once the written bytes are flushed.
        await stream.FlushAsync();
        settings.Output.Refresh();
        // The id shown falls back to TopKey when no BlobId was given.
        AnsiConsole.MarkupLine(
            $"Fetched blob to file [Yellow]{Markup.Escape(settings.Output.FullName)}[/] ({settings.Output.Length.Bytes()}) with id [Yellow]{settings.BlobId?.ToString() ?? settings.TopKey}[/]. Operation took [Yellow]{s.Elapsed.Humanize(precision: 1)}[/]",
            ConsoleColor.Green);

        AnsiConsole.WriteLine();

        return 0;
    }
}
