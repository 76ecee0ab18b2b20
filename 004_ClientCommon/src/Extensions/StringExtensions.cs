namespace Client.Common.Extensions;

/// <summary>
/// Collection of extension methods for <see cref="String"/> class.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Runs action only when str has non-whitespace content; null, empty and whitespace-only
    /// strings are skipped silently.
    /// </summary>
    public static void IfNotNullOrWhiteSpace(this string str, Action<string> action)
    {
        if (string.IsNullOrWhiteSpace(str))
        {
            return;
        }

        action(str);
    }
}
