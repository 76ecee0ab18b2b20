namespace Client.Common.Extensions;

/// <summary>
/// Contains extensions for Async iterables.
/// </summary>
public static class AsyncEnumerableExtensions
{
    /// <summary>
    /// Exposes an asynchronous <see cref="IAsyncEnumerable{T}"/> object as a regular <see cref="IEnumerable{T}"/> object.
    /// </summary>
    /// <param name="asyncEnumerable">The async enumerable to convert.</param>
    /// <typeparam name="T">The elements of <paramref name="asyncEnumerable"/> type.</typeparam>
    /// <returns>A synchronous collection that asynchronous <see cref="IAsyncEnumerable{T}"/> object is converted to.</returns>
    public static async Task<IEnumerable<T>> ToEnumerable<T>(this IAsyncEnumerable<T> asyncEnumerable)
    {
        var enumerable = new List<T>();

        // Enumerated without a cancellation token, so the whole sequence is read to its end.
        var enumerator = asyncEnumerable.GetAsyncEnumerator();
        try
        {
            while (await enumerator.MoveNextAsync())
            {
                var element = enumerator.Current;
                enumerable.Add(element);
            }
        }
        finally
        {
            // Disposal runs even when MoveNextAsync throws, so the source's cleanup still happens.
            if (enumerator != null) await enumerator.DisposeAsync();
        }

        return enumerable;
    }
}
