/*
 * Two static escapers make arbitrary values safe to splice into directory strings: one for search
 * filter text and one for distinguished name components. Each walks the input one character at a
 * time, copies ordinary characters unchanged and returns an empty string for null or empty input.
 */
using System.Text;

namespace BranoLin.Client.Worker.Service.Helpers;

/// <summary>
/// Escapes attribute values interpolated into AD filter/DN strings.
/// </summary>
public static class LdapFilterEscaper
{
    /// <summary>
    /// Each filter metacharacter becomes a backslash plus its two hex digits, so "a*(b)" becomes
    /// "a\2a\28b\29". The value can then no longer add wildcards or nested filter clauses.
    /// </summary>
    public static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '*':
                    builder.Append("\\2a");
                    break;
                case '(':
                    builder.Append("\\28");
                    break;
                case ')':
                    builder.Append("\\29");
                    break;
                case '\\':
                    builder.Append("\\5c");
                    break;
                case '\0':
                    builder.Append("\\00");
                    break;
                default:
                    builder.Append(ch);
                    break;
            }
        }

        return builder.ToString();
    }
}

public static class DistinguishedNameEscaper
{
    /// <summary>
    /// Special characters are escaped with a backslash before the character itself. Spaces are
    /// escaped only at either end and '#' only at the start, so " #a" becomes "\ #a".
    /// </summary>
    public static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        var last = value.Length - 1;
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            switch (ch)
            {
                case '"':
                case '+':
                case ',':
                case ';':
                case '<':
                case '=':
                case '>':
                case '\\':
                    builder.Append('\\').Append(ch);
                    break;
                // For a one-character value, index 0 is also the last index, so a lone space
                // becomes "\ ".
                case ' ' when i == 0 || i == last:
                    builder.Append('\\').Append(ch);
                    break;
                case '#' when i == 0:
                    builder.Append('\\').Append(ch);
                    break;
                // A NUL character cannot be escaped by prefixing a backslash, so it is written in
                // hex form.
                case '\0':
                    builder.Append("\\00");
                    break;
                default:
                    builder.Append(ch);
                    break;
            }
        }

        return builder.ToString();
    }
}
