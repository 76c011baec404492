/*
 * Projects a sequence lazily, passing each selector exception to a callback and skipping that item
 * instead of ending the enumeration.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.UtilityCommon
{

    /// <summary>
    ///  IEnumerable Extensions
    /// </summary>
    public static class IEnumerableExtensions
    {
        public static IEnumerable<TResult> TrySelect<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector, Action<Exception> exceptionAction)
        {
            foreach (TSource item in source)
            {
                TResult result = default(TResult);
                bool success = false;
                try
                {
                    result = selector(item);
                    success = true;
                }
                catch (Exception exception)
                {
                    exceptionAction(exception);
                }
                // yield return can't sit in a try with a catch, hence the flag; for 1, 0, 2 and x
                // => 10 / x this yields 10, then 5.
                if (success)
                {
                    yield return result;
                }
            }
        }
    }
}
