/*
 * Asks the server, through a utilities client, whether the blob with the given id verifies, and
 * prints valid or invalid. A NotFound status or any other exception prints an error and returns
 * -1. A completed check returns 0 whether the blob is valid or not.
 */
using System.ComponentModel;
using System.Diagnostics;
using Spectre.Console;
using Spectre.Console.Cli;
using Garrato.BlobStore.Cli.Settings;
using Grpc.Core;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public class VerifyBlobSettings : ClientSettings
{
    /// <summary>
    /// Required option, given as -i or --id.
    /// </summary>
    [Description("The key of the blob to verify.")]
    [CommandOption("-i|--id")]
    public required Guid BlobId { get; set; }
}

public class VerifyBlobCommand : AsyncCommand<VerifyBlobSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, VerifyBlobSettings settings)
    {
        // Ensure URI is provided
        ArgumentNullException.ThrowIfNull(settings.Uri, nameof(settings.Uri));

        var client = ClientFactory.CreateUtilitiesClient(settings.Uri);
        var timer = new Stopwatch();
        timer.Start();
        
        try
        {
            var blobIsValid = await client.VerifyBlob(settings.BlobId);
            AnsiConsole.MarkupLine($"[bold]Blob {settings.BlobId} is {(blobIsValid ? "valid" : "invalid")}[/]");
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.NotFound)
        {
            AnsiConsole.MarkupLine($"[Red]Blob was not found.[/]");
            return -1;
        }
        catch (Exception e)
        {
            AnsiConsole.MarkupLine($"[Red]Unknown error.[/]");
            AnsiConsole.WriteException(e);
            return -1;
        }
        finally
        {
            timer.Stop();
        }

        // 0 only means the check completed; an invalid blob also returns 0.
        return 0;
    }
}
