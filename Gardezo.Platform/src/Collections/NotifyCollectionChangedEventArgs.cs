/*
 * Carries one collection change: the action, the added and removed items, and their starting
 * indexes. The callers here pass null for an unused list and -1 for an unused index.
 */
using System;
using System.Collections;

namespace Gardezo.Platform.Collections;

public class NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, IList? newItems, int newStartingIndex, IList? oldItems, int oldStartingIndex) : EventArgs
{
	public NotifyCollectionChangedAction Action { get => action; }
	public IList? NewItems { get => newItems; }
	public int NewStartingIndex { get => newStartingIndex; }
	public IList? OldItems { get => oldItems; }
	public int OldStartingIndex { get => oldStartingIndex; }
}
