/*
 * Lazily pairs items with a running index, so Enumerate(1) over a, b yields (1,a) then (2,b).
 */
namespace IxdeTec.Ship.Application.Infrastructure;

public static class Extensions
{
    public static IEnumerable<(int, T)> Enumerate<T>(this IEnumerable<T> input, int start = 0)
    {
        var i = start;

        foreach (var inp in input)
            yield return (i++, inp);
    }
}
