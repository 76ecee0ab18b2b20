using System.Buffers;
using System.IO.Pipelines;

namespace Smtp.Server.Utils;

public readonly record struct SmtpDataReadResult(SmtpDataReadStatus Status, long BytesWritten);

public static partial class SmtpDataUnstuffer {
    private static ReadOnlySpan<byte> EndOfDataLine => ".\r\n"u8;

    /// <summary>
    /// Copies a DATA body to destination, removing one leading dot per line, until the end-of-data
    /// line, the size limit or disconnect.
    /// </summary>
    public static async Task<SmtpDataReadResult> UnstuffToStreamAsync(PipeReader reader, Stream destination, long maxSize, CancellationToken cancellationToken) {
        // Starts true because DATA content begins on a new line, where a dot can be stuffed.
        var atLineStart = true;
        var bytesWritten = 0L;

        // Holds slices of the pipe buffer that skip stuffed dots, so they can be written without
        // copying.
        var unstuffedRuns = new List<ReadOnlySequence<byte>>();

        while (true) {
            var result = await reader.ReadAsync(cancellationToken);
            var buffer = result.Buffer;

            // SMTP dot-unstuffing must be done against the original wire bytes.
            // We cannot overwrite leading dots in-place inside PipeReader memory.
            unstuffedRuns.Clear();

            var scan = Scan(buffer, atLineStart, unstuffedRuns);

            // Carried across reads since a line can be split between two buffers.
            atLineStart = scan.AtLineStart;

            // Write original source segments directly from PipeReader buffer.
            foreach (var run in unstuffedRuns) {
                await destination.WriteAsync(run, cancellationToken);
                bytesWritten += run.Length;
            }

            // When incomplete, everything is examined so the next ReadAsync waits for more bytes
            // instead of returning the same data.
            reader.AdvanceTo(
                scan.Consumed,
                scan.IsComplete
                    ? scan.Consumed
                    : buffer.End
            );

            // Checked first, so MaxSizeExceeded always means the rest of the body is still to be
            // read; a complete body over maxSize comes back Completed with its BytesWritten.
            if (scan.IsComplete) {
                return new SmtpDataReadResult(SmtpDataReadStatus.Completed, bytesWritten);
            }

            // Important: maxSize must be enforced while reading,
            // not after the whole DATA body has been read.
            if (bytesWritten > maxSize) {
                return new SmtpDataReadResult(SmtpDataReadStatus.MaxSizeExceeded, bytesWritten);
            }

            // Only reached without the terminator, so the client closed mid-body.
            if (result.IsCompleted) {
                return new SmtpDataReadResult(SmtpDataReadStatus.Disconnected, bytesWritten);
            }
        }
    }

    private readonly record struct ScanResult(SequencePosition Consumed, bool AtLineStart, bool IsComplete);
}
