/*
 * Batches an async sequence into lists of up to size items, then yields any shorter leftover
 * batch.
 */
using System.Collections.Generic;

namespace Garrato.BlobStore;

public static class IAsyncEnumerableExtensions
{
  public static async IAsyncEnumerable<IEnumerable<T>> Grouped<T>(this IAsyncEnumerable<T> source, int size)
  {
    await using var e = source.GetAsyncEnumerator();
        List<T> list = default;
    while (await e.MoveNextAsync())
    {
      list ??= new List<T>(size);

      list.Add(e.Current);

      if (list.Count == size)
      {
          yield return list;
        // Starting a fresh list keeps an already yielded batch from being changed.
        list = null;
      }
    }

    if (list is { Count: > 0 })
    {
        yield return list;
    }
  }
}
