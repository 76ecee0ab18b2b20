namespace BranoLin.Client.Extensions;

public static class ListExtensions
{
    /// <summary>Consecutive slices of at most <paramref name="batchSize"/> items, in order.</summary>
    public static IEnumerable<List<T>> SplitIntoBatches<T>(this List<T> source, int batchSize)
    {
        for (var i = 0; i < source.Count; i += batchSize)
        {
            yield return source.GetRange(i, Math.Min(batchSize, source.Count - i));
        }
    }
}
