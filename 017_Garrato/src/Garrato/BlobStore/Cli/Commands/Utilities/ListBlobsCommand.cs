/*
 * Lists up to Count blobs from the utilities service in a console table showing id, key, level,
 * last access time and assumed length. Rows are gathered from the async stream, and the table is
 * written once the stream ends.
 */
using System.ComponentModel;
using Garrato.BlobStore.Cli.Settings;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public sealed class ListBlobsSettings : ClientSettings
{
    [Description("The number of items to get")]
    [CommandOption("-c|--count")]
    [DefaultValue(15)]
    public int Count { get; set; }
}

public sealed class ListBlobsCommand : AsyncCommand<ListBlobsSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ListBlobsSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings.Uri);

        var table = new Table();
        table.AddColumn("BlobId");
        table.AddColumn("BlobKey");
        table.AddColumn("BlobLevel");
        table.AddColumn("LastAccessTime");
        table.AddColumn("AssumedLength");

        // Indices 2 and 4 are BlobLevel and AssumedLength, the numeric columns. These indices must
        // follow the AddColumn order above.
        table.Columns[2].RightAligned();
        table.Columns[4].RightAligned();

        var client = ClientFactory.CreateUtilitiesClient(settings.Uri);

        await foreach (var blobInfo in client.ListBlobs(settings.Count))
        {
            table.AddRow(blobInfo.BlobId,
                blobInfo.BlobKey,
                blobInfo.BlobLevel.ToString(),
                blobInfo.LastAccessTime.ToString(),
                blobInfo.AssumedLength.ToString("N0"));
        }

        AnsiConsole.Write(table);

        return 0;
    }
}
