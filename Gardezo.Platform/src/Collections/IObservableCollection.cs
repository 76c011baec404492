namespace Gardezo.Platform.Collections;

/// <summary>
/// A collection that raises CollectionChanged after each change.
/// </summary>
public interface IObservableCollection<T> : ICollection<T>, INotifyCollectionChanged
{
}
