/*
 * Linear search for the first position of a byte pattern in a sequence. It returns that index, or
 * -1 with false when there is no match.
 */
using System.Buffers;

namespace Smtp.Server.Utils;

public static class ArrayUtils {
    public static bool TryGetPatternAt(ReadOnlySequence<byte> source, byte[] pattern, out int index) {
        for (int i = 0; i < source.Length; i++) {
            // Near the end, Take yields fewer bytes than the pattern, so a partial tail never
            // matches.
            if (source.ToArray().Skip(i).Take(pattern.Length).SequenceEqual(pattern)) {
                index = i;
                return true;
            }
        }

        index = -1;
        return false;
    }
}
