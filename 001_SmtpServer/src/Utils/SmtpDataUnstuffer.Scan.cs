using System.Buffers;

namespace Smtp.Server.Utils;

public static partial class SmtpDataUnstuffer {
    /// <summary>
    /// Adds to runs the slices of buffer that make up the unstuffed body: one leading dot per line is
    /// skipped, and the end-of-data line ends the scan (IsComplete, consumed up to and including it).
    /// A dot at line start that may still become the end-of-data line ("." or ".\r" at the end of
    /// the buffer) is left unconsumed, so the next read sees it again with the bytes after it.
    /// </summary>
    private static ScanResult Scan(ReadOnlySequence<byte> buffer, bool atLineStart, List<ReadOnlySequence<byte>> runs) {
        var reader = new SequenceReader<byte>(buffer);
        var runStart = buffer.Start;

        while (!reader.End) {
            if (atLineStart && reader.IsNext((byte)'.')) {
                if (reader.IsNext(EndOfDataLine)) {
                    AddRun(buffer, runStart, reader.Position, runs);
                    reader.Advance(EndOfDataLine.Length);
                    return new ScanResult(reader.Position, true, true);
                }

                if (reader.Remaining < EndOfDataLine.Length && EndOfDataLine.StartsWith(reader.UnreadSequence.ToArray())) {
                    AddRun(buffer, runStart, reader.Position, runs);
                    return new ScanResult(reader.Position, true, false);
                }

                // A stuffed dot: the run ends before it and the next one starts after it.
                AddRun(buffer, runStart, reader.Position, runs);
                reader.Advance(1);
                runStart = reader.Position;
            }

            atLineStart = reader.TryAdvanceTo((byte)'\n');
            if (!atLineStart) {
                reader.AdvanceToEnd();
            }
        }

        AddRun(buffer, runStart, reader.Position, runs);
        return new ScanResult(reader.Position, atLineStart, false);
    }

    private static void AddRun(ReadOnlySequence<byte> buffer, SequencePosition start, SequencePosition end, List<ReadOnlySequence<byte>> runs) {
        var run = buffer.Slice(start, end);
        if (!run.IsEmpty) {
            runs.Add(run);
        }
    }
}
