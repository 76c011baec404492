/*
 * Lets a collection announce its changes through one CollectionChanged event.
 */
namespace Gardezo.Platform.Collections;

public interface INotifyCollectionChanged
{
	event NotifyCollectionChangedEventHandler? CollectionChanged;
}
