using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Gardezo.UnifyShared.Data {

	public static class IEnumerableExtensions {

		/// <summary>
		/// Applies the selector function to each element in the provided collection. If an exception is thrown by
		/// the evaluation, the exception will be captured in the exception action rather and the yield will not be
		/// performed on the element.
		/// </summary>
		public static IEnumerable<TResult> TrySelect<TSource, TResult>(
			this IEnumerable<TSource> source,
			Func<TSource, TResult> selector,
			Action<Exception> exceptionAction) {
			// Lazy: the selector and exceptionAction run only as the result is enumerated, and
			// again on each re-enumeration.
			foreach(TSource value in source) {
				TResult result = default(TResult);
				bool success = false;
				try {
					result = selector(value);
					success = true;
				} catch(Exception ex) {
					exceptionAction(ex);
				}
				// The flag keeps a thrown element out of the output even when default(TResult)
				// would be a valid result.
				if(success) {
					yield return result;
				}
			}
		}

		/// <summary>
		/// A new observable collection holding the elements in order.
		/// </summary>
		public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source) {
			return new ObservableCollection<T>(source);
		}

		/// <summary>
		/// Runs the action on the first element that matches, if there is one.
		/// </summary>
		public static void IfFirst<T>(this IEnumerable<T> source, Func<T, bool> predicate, Action<T> action) {
			foreach(var value in source.Where(predicate)) {
				action(value);
				return;
			}
		}
	}
}
