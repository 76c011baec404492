/*
 * Turns a PropertyChanged event into an observable stream of one property's current value. It
 * emits when that property changes, or when all properties do, which is signalled by a null or
 * empty name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;

namespace Gardezo.UnifyShared.ViewModels
{
    public static class INotifyPropertyChangedExtensions
    {
        public static IObservable<T> GetPropertyAsObservable<T>(this INotifyPropertyChanged @class, Expression<Func<T>> property)
        {
            // The expression must be a plain member access such as () => Name; any other body
            // makes the cast yield null and reading Member throws.
            var propertyName = (property.Body as MemberExpression).Member.Name;

            return Observable.FromEventPattern<PropertyChangedEventArgs>(@class, "PropertyChanged")
                .Where(a => string.IsNullOrEmpty(a.EventArgs?.PropertyName) || a.EventArgs.PropertyName == propertyName)
                .Select(a => property.Compile().Invoke());
        }
    }
}
