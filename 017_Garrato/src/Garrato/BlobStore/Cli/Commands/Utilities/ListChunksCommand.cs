/*
 * Lists the chunks that make up one blob, showing each chunk's hash, level and length. The blob is
 * selected by id or by top key and level. The result goes either to a numbered console table or to
 * a CSV file. ExecuteAsync takes the screen path when Output is null, and both paths read the same
 * stream from GetChunks. Only the file path catches exceptions, printing them and returning -1. On
 * the screen path, errors propagate.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Garrato.BlobStore.Client;
using CsvHelper;
using Garrato.BlobStore.Cli.Settings;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public class ListChunksSettings : ClientSettings
{
    [Description("The id of the blob to get information about.")]
    [CommandOption("-i|--id")]
    public Guid? BlobId { get; set; }

    [Description("The top key of the blob to get information about.")]
    [CommandOption("-t|--top")]
    public string? TopKey { get; set; }

    /// <summary>
    /// Level is a plain short, so omitting -l queries level 0 for the given top key.
    /// </summary>
    [Description("The level of the top key (MUST be specified if -t is specified).")]
    [CommandOption("-l|--level")]
    public short Level { get; set; }

    [Description("The output file to write the information to.")]
    [CommandOption("-o|--output")]
    public FileInfo? Output { get; set; }
}

public class ListChunksCommand : AsyncCommand<ListChunksSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ListChunksSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings.Uri);

        if (settings.Output is null)
            return await OutputToScreen(context, settings);

        return await OutputToFile(context, settings);
    }

    private async Task<int> OutputToScreen(CommandContext context,
        ListChunksSettings settings)
    {
        var client = ClientFactory.CreateUtilitiesClient(settings.Uri!);

        var s = new Stopwatch();
        s.Start();

        var info = new TableWriter();
        info.AddColumn(new TableColumn("", 4));
        info.AddColumn(new TableColumn("Hash", 30));
        info.AddColumn(new TableColumn("Level", 5));
        info.AddColumn(new TableColumn("Length", 15));

        var index = 0;
        await foreach (var information in GetChunks(settings, client))
        {
            // The pre-increment numbers rows from 1. Example: the third chunk is written with
            // index 3.
            info.WriteRow(++index, information.Hash, information.Level, information.Length.ToString("N0"));
        }

        s.Stop();

        return 0;
    }

    private async Task<int> OutputToFile(CommandContext context, ListChunksSettings settings)
    {
        try
        {
            // OpenWrite does not truncate, so deleting first keeps a shorter listing from leaving
            // stale trailing bytes.
            if (settings.Output!.Exists)
                settings.Output.Delete();

            var client = ClientFactory.CreateUtilitiesClient(settings.Uri!);

            var configuration = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
            {
                NewLine = Environment.NewLine,
            };

            // These three are disposed in reverse order. The CSV writer flushes into the
            // StreamWriter, which then flushes into the file stream.
            await using var writer = settings.Output.OpenWrite();
            await using var textWriter = new StreamWriter(writer);
            await using var csvWriter = new CsvWriter(textWriter, configuration);

            await foreach (var information in GetChunks(settings, client))
            {
                var record = new ChunkInformationLog(information.Hash, information.Level, information.Length);
                csvWriter.WriteRecord(record);
                // WriteRecord writes the fields, and NextRecordAsync ends the row with the
                // configured NewLine.
                await csvWriter.NextRecordAsync();
            }

            AnsiConsole.MarkupLine($"Wrote information to [yellow]{Markup.Escape(settings.Output.FullName)}[/]");

            return 0;
        }
        catch (Exception e)
        {
            AnsiConsole.WriteException(e);
            return -1;
        }
    }

    /// <summary>
    /// TopKey takes precedence over BlobId. With neither set, this throws as soon as it is called,
    /// not during enumeration. In file mode the output file has already been created empty by then,
    /// and the catch turns the error into -1.
    /// </summary>
    private static IAsyncEnumerable<ChunkInformation> GetChunks(ListChunksSettings settings,
        GrpcBlobStoreUtilitiesClient client)
    {
        if (settings.TopKey is not null)
            return client.GetBlobInformation(settings.TopKey, settings.Level);

        if (settings.BlobId.HasValue)
            return client.GetBlobInformation(settings.BlobId.Value);

        throw new ArgumentOutOfRangeException();
    }
}
