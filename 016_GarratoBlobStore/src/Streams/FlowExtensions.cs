/*
 * Returns each string that occurs more than once in a sequence, listed once.
 */
namespace Garrato.BlobStore.Streams;

public static class FlowExtensions
{
    public static HashSet<string> FindDuplicates(this IEnumerable<string> list)
    {
        var set = new HashSet<string>();

        var dups = new HashSet<string>();

        foreach (var item in list)
        {
            // Add returns false for a repeat, so [a, b, a, a] gives {a}.
            if (!set.Add(item))
            {
                dups.Add(item);
            }
        }

        return dups;
    }
}
