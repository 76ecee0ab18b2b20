namespace Client.Common.Extensions;

/// <summary>
/// Collection of Enumerable extensions for query purposes.
/// </summary>
public static class EnumerableExtensions
{
    /// <summary>
    /// Determines whether object is present in array.
    /// </summary>
    /// <param name="obj">Object to check for.</param>
    /// <param name="arr">Array of objects.</param>
    /// <typeparam name="T">Type of elements in the collection.</typeparam>
    /// <returns>Result of check.</returns>
    public static bool In<T>(this T obj, params T[] arr)
    {
        // Uses the default equality comparer for T; an empty arr always gives false.
        return arr.Contains(obj);
    }


    /// <summary>
    /// Checks whether <paramref name="enumerable" /> contains all the elements of
    /// <paramref name="elementsToContain" />.
    ///
    /// <note>If both collection is identical, it returns true.</note>
    /// <note>If <paramref name="enumerable" /> contains all elements along with modified objects (with different hash code), it returns false.</note>
    /// <note>If <paramref name="enumerable" /> doesn't contain all of the elements, it returns false.</note>
    /// <example>
    ///     Default linq Intersect function doesn't satisfy this requirements.
    /// </example>
    /// </summary>
    /// <param name="enumerable">Enumerable to check for.</param>
    /// <param name="elementsToContain">Enumerable of elements to check with.</param>
    /// <typeparam name="T">Type of elements in the <paramref name="enumerable" /> collection.</typeparam>
    /// <returns>True if contains all element, false otherwise.</returns>
    public static bool ContainsAll<T>(this IEnumerable<T> enumerable, IEnumerable<T>? elementsToContain)
    {
        // Set difference: true when every element of elementsToContain appears in enumerable.
        // Duplicates are ignored, and a null or empty elementsToContain gives true.
        return !(elementsToContain ?? Enumerable.Empty<T>())
            .Except(enumerable)
            .Any();
    }

    /// <summary>
    /// Iterates through the collection and upon each element it runs the provided async function.
    /// Processes the elements in chunks to prevent memory pressure.
    /// </summary>
    /// <param name="enumerable">Collection to iterate.</param>
    /// <param name="asyncFunc">Async function to run per element.</param>
    /// <param name="cancellationToken">The token to observe for cancellation.</param>
    /// <param name="maxNumberOfParallelTasks">The number of elements that are retrieved and run in a parallel.</param>
    /// <typeparam name="T">Type of the element in the collection.</typeparam>
    /// <returns>Task that completes when all tasks are done. If <see cref="CancellationToken"/> is canceled, an <see cref="OperationCanceledException"/> is thrown before the next chunk starts.</returns>
    public static async Task SelectAsync<T>(this IEnumerable<T> enumerable, Func<T, Task> asyncFunc,
        CancellationToken cancellationToken, int maxNumberOfParallelTasks = 5)
    {
        // Chunk throws if maxNumberOfParallelTasks is below 1; e.g. 12 elements with the default 5
        // run as groups of 5, 5 and 2.
        IEnumerable<T[]> chunks = enumerable.Chunk(maxNumberOfParallelTasks);

        foreach (T[] chunk in chunks)
        {
            // Checked only between chunks; a chunk that has started always runs to completion.
            cancellationToken.ThrowIfCancellationRequested();
            // Each chunk must finish completely before the next starts, so one slow element holds
            // up its whole group.
            await Task.WhenAll(chunk.Select(asyncFunc));
        }
    }
}
