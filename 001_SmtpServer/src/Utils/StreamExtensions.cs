/*
 * Writes every segment of a possibly multi-segment sequence to a stream in order, awaiting each
 * write; an empty sequence writes nothing.
 */
using System.Buffers;

namespace Smtp.Server.Utils;

public static class StreamExtensions {
    public static async Task WriteAsync(this Stream stream, ReadOnlySequence<byte> sequence, CancellationToken cancellationToken) {
        var iSegment = sequence.Start;
        while (sequence.TryGet(ref iSegment, out var memory, true)) {
            await stream.WriteAsync(memory, cancellationToken);
        }
    }
}
