/*
 * Truncates a string to at most a given number of UTF-8 bytes without splitting a character.
 */
namespace Smtp.Server.Utils;
public static class StringUtils {

    public static string TakeUpTo(this string input, int byteLength) {
        if (string.IsNullOrEmpty(input) || byteLength < 0) return string.Empty;

        int byteCount = 0;
        int charIndex = 0;

        // Handles surrogate pairs (emojis/CJK) safely
        foreach (var rune in input.EnumerateRunes()) {
            int runeBytes = rune.Utf8SequenceLength;

            // For "héllo" with limit 2, 'h' uses 1 byte, then 'é' would reach 3, so the loop stops
            // and "h" is returned.
            if (byteCount + runeBytes > byteLength) break;

            byteCount += runeBytes;
            charIndex += rune.Utf16SequenceLength; // Keeps indices accurate for Substring
        }

        return input.Substring(0, charIndex);
    }
}
