/*
 * Runs a sync pull of one blob from the server at the given URI and reports the outcome on the
 * console. A client is created for the URI, a pull is streamed under a fresh transaction id, and
 * the whole call is timed. A gRPC Unimplemented or NotFound status, or any other exception, prints
 * an error and returns Failure. On success the command prints the blob id, the elapsed time and
 * the byte and chunk counts from the last report received.
 */
using System.Diagnostics;
using Garrato.BlobStore.Cli.Settings;
using Garrato.BlobStore.Client;
using Grpc.Core;
using Humanizer;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Sync;

public class SyncPullSettings : SyncSettings;

public sealed class SyncPullCommand : AsyncCommand<SyncPullSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, SyncPullSettings settings)
    {
        // Ensure URI is provided
        ArgumentNullException.ThrowIfNull(settings.Uri, nameof(settings.Uri));
        ArgumentNullException.ThrowIfNull(settings.BlobId, nameof(settings.BlobId));

        var client = ClientFactory.CreateClient(settings.Uri);
        var timer = new Stopwatch();
        timer.Start();
        ReturnValues status = ReturnValues.Success;
        SyncReport? report = null;

        try
        {
            var transactionId = Guid.NewGuid();
            // Each run gets a new Guid as its transaction id, and the Force flag is passed to the
            // server unchanged.
            var stream = client.Pull(settings.BlobId.Value, settings.Force, transactionId);
            await foreach (var syncResult in stream)
            {
                // Only report results are kept and other results are ignored; if the stream sends
                // several reports, the last one overwrites the earlier ones.
                syncResult.Switch(_ =>
                {
                }, syncReport => { report = syncReport; });
            }
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.Unimplemented)
        {
            AnsiConsole.MarkupLine("[Red]Cannot call sync pull on server side.[/]");
            status = ReturnValues.Failure;
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.NotFound)
        {
            AnsiConsole.MarkupLine($"[Red]Blob was not found.[/]");
            status = ReturnValues.Failure;
        }
        catch (Exception e)
        {
            AnsiConsole.MarkupLine($"[Red]Unknown error.[/]");
            AnsiConsole.WriteException(e);
            status = ReturnValues.Failure;
        }
        finally
        {
            // Stopping in finally means the timer stops on both success and failure paths, so the
            // elapsed time printed later covers the whole stream.
            timer.Stop();
        }

        if (status == ReturnValues.Failure)
            return (int)status;

        AnsiConsole.MarkupLine(
            $"Pulled file [yellow]{settings.BlobId.Value}[/]. Operation took [yellow]{timer.Elapsed.Humanize()}[/]");
        AnsiConsole.WriteLine();
        // If the stream ended without a report, report is null and each statistics line prints
        // only its label with an empty value.
        AnsiConsole.WriteLine("TotalBytes: " + report?.TotalBytes.Bytes().Humanize());
        AnsiConsole.WriteLine("BytesTransferred: " + report?.BytesTransferred.Bytes().Humanize());
        AnsiConsole.WriteLine($"TotalChunks: {report?.TotalChunks:N0}");
        AnsiConsole.WriteLine($"ChunksTransferred: {report?.ChunksTransferred:N0}");
        AnsiConsole.WriteLine();
        return (int)status;
    }
}
