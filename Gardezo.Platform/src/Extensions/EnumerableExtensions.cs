/*
 * Wraps a non-generic sequence as a typed one, casting each item lazily during enumeration.
 */
namespace Gardezo.Platform.Extensions;

public static class EnumerableExtensions
{
    public static IEnumerable<T> ToEnumerable<T>(this System.Collections.IEnumerable source)
    {        
        foreach (T item in source)
            yield return item;
    }
}
