/*
 * Pushes one blob to a server and prints a transfer report. The client yields a stream of results,
 * each either a byte-progress update or a sync report. Only the last report is kept. Errors end
 * the run with the failure exit code and skip the report.
 */
using Garrato.BlobStore.Cli.Settings;
using Garrato.BlobStore.Client;
using Humanizer;
using Spectre.Console;
using Spectre.Console.Cli;
using System.Diagnostics;

namespace Garrato.BlobStore.Cli.Commands.Sync;

public sealed class SyncPushCommand : AsyncCommand<SyncPushSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, SyncPushSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings.Uri, nameof(settings.Uri));
        ArgumentNullException.ThrowIfNull(settings.BlobId, nameof(settings.BlobId));

        var client = ClientFactory.CreateClient(settings.Uri);

        var stopwatch = new Stopwatch();
        stopwatch.Start();
        var returnStatus = ReturnValues.Success;

        SyncReport? report = null;
        try
        {
            // A fresh Guid is generated for each push, and the Force flag is passed through
            // unchanged.
            await foreach (var result in client.Push(settings.BlobId.Value, Guid.NewGuid(), settings.Force))
            {
                // Byte-progress results are ignored. If several reports arrive, each one
                // overwrites the previous.
                result.Switch(
                    (bytesStreamed) =>
                    {
                    },
                    (syncReport) =>
                    {
                        report = syncReport;
                    }
                );
            }
        }
        catch (global::Grpc.Core.RpcException e) when (e.StatusCode == global::Grpc.Core.StatusCode.Unimplemented)
        {
            AnsiConsole.MarkupLine($"[Red]Cannot call sync push on server side.[/]");
            returnStatus = ReturnValues.Failure;
        }
        catch (Exception e)
        {
            AnsiConsole.WriteException(e);
            returnStatus = ReturnValues.Failure;
        }
        finally
        {
            // Stopping here records the time for both the success and the failure paths.
            stopwatch.Stop();
        }

        if (returnStatus == ReturnValues.Failure)
        {
            return (int)returnStatus;
        }

        AnsiConsole.MarkupLine($"Pushed file [yellow]{settings.BlobId.Value}[/]. Operation took [yellow]{stopwatch.Elapsed.Humanize(maxUnit: Humanizer.Localisation.TimeUnit.Week, minUnit: Humanizer.Localisation.TimeUnit.Millisecond)}[/]");
        AnsiConsole.WriteLine();
        // If the stream ended without a report, report stays null. The null-conditional
        // expressions then print empty text instead of throwing.
        AnsiConsole.MarkupLine($"TotalBytes: [yellow]{report?.TotalBytes.Bytes().Humanize()}[/] ([yellow]{report?.TotalBytes:N0}[/] bytes)");
        AnsiConsole.MarkupLine($"BytesTransferred: [yellow]{report?.BytesTransferred.Bytes().Humanize()}[/] ([yellow]{report?.BytesTransferred:N0}[/] bytes)");
        AnsiConsole.MarkupLine($"TotalChunks: [yellow]{report?.TotalChunks:N0}[/]");
        AnsiConsole.MarkupLine($"ChunksTransferred: [yellow]{report?.ChunksTransferred:N0}[/]");
        AnsiConsole.WriteLine();

        return (int)returnStatus;
    }
}
