/*
 * Wraps Collection<T> so that each change raises one CollectionChanged event describing it. Each
 * mutator takes the private lock and, where there are affected items, records them and the index.
 * It then calls the Collection<T> base member directly and releases the lock. Only after that is
 * the event raised, so handlers never run while the lock is held. The public names such as Add,
 * Remove, Insert and Move just forward to the methods that do this work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Gardezo.Platform.Collections;

[Serializable()]
public class ObservableCollection<T> : Collection<T>, IObservableCollection<T>, ICollection<T>, IEnumerable<T>, IEnumerable, INotifyCollectionChanged
{
	public event NotifyCollectionChangedEventHandler? CollectionChanged;

	public ObservableCollection()
	: base()
	{
	}

	public ObservableCollection(IEnumerable<T> collection)
	{
		AddRange(collection);
	}

	/// <summary>
	/// Guards every mutation and ToArray. SyncRoot exposes it so callers can hold the same lock
	/// across several calls.
	/// </summary>
	private object m_syncRoot = new();

	public object SyncRoot { get => m_syncRoot; }

	public void Add(T item) => AddRange(new T[] { item });

	public void AddRange(IEnumerable<T> collection)
	{
		// Copies the input first, so it is enumerated only once. An empty input returns without
		// locking or raising an event.
		IList toAdd = new List<T>(collection);

		if (toAdd.Count == 0)
		{
			return;
		}

		int index;
		lock (m_syncRoot)
		{
			// The first new item lands at the old count. For example, adding two items to three
			// gives NewStartingIndex 3.
			index = Count;
			// Adds the items from the snapshot, so the stored items match the reported items.
			foreach (T value in toAdd)
			{
				// base.Add reaches Collection<T>'s own InsertItem, not the one declared here, so
				// the whole batch raises a single Add event.
				base.Add(value);
			}
		}

		OnCollectionChanged(NotifyCollectionChangedAction.Add, toAdd, index, null, -1);
	}

	public void Clear() => ClearItems();

	public void ClearItems()
	{
		lock (m_syncRoot)
		{
			base.ClearItems();
		}
		// Reset carries no item lists or indexes; handlers must treat the collection as emptied.
		OnCollectionChanged(NotifyCollectionChangedAction.Reset, null, -1, null, -1);
	}

	public void Insert(int index, T item) => InsertItem(index, item);

	public void InsertItem(int index, T item)
	{
		IList toAdd = new List<T>(1)
		{
			item
		};
		lock (m_syncRoot)
		{
			base.InsertItem(index, item);
		}
		OnCollectionChanged(NotifyCollectionChangedAction.Add, toAdd, index, null, -1);
	}

	public bool Remove(T item)
	{
		int index;
		IList toRemove = new List<T>(1);
		lock (m_syncRoot)
		{
			index = IndexOf(item);
			if (index >= 0)
			{
				toRemove.Add(this[index]);
				base.RemoveItem(index);
			}
		}
		// IndexOf gives -1 when the item is absent. In that case nothing is removed, no event is
		// raised and false is returned.
		if (index >= 0)
		{
			OnCollectionChanged(NotifyCollectionChangedAction.Remove, null, -1, toRemove, index);
			return true;
		}
		return false;
	}

	public void RemoveAt(int index) => RemoveItem(index);

	public void RemoveItem(int index)
	{
		IList toRemove = new List<T>(1);
		lock (m_syncRoot)
		{
			// Captures the item before removal so the Remove event can report it at its old index.
			toRemove.Add(this[index]);
			base.RemoveItem(index);
		}
		OnCollectionChanged(NotifyCollectionChangedAction.Remove, null, -1, toRemove, index);
	}

	public void Move(int oldIndex, int newIndex) => MoveItem(oldIndex, newIndex);

	/// <summary>
	/// newIndex counts positions after the removal. For example, Move(0, 2) on [a, b, c] gives [b,
	/// c, a], reported with OldItems [a], OldStartingIndex 0, NewStartingIndex 2 and NewItems null.
	/// </summary>
	public void MoveItem(int oldIndex, int newIndex)
	{
		T removedItem;
		IList toMove = new List<T>(1);
		lock (m_syncRoot)
		{
			removedItem = this[oldIndex];
			toMove.Add(removedItem);
			base.RemoveItem(oldIndex);
			base.InsertItem(newIndex, removedItem);
		}
		OnCollectionChanged(NotifyCollectionChangedAction.Move, null, newIndex, toMove, oldIndex);
	}

	/// <summary>
	/// Assigning through the indexer goes through SetItem, so it raises one Replace event.
	/// </summary>
	public new T this[int index] { get => base[index]; set => SetItem(index, value); }

	public void SetItem(int index, T value)
	{
		IList toRemove = new List<T>(1);
		IList toAdd = new List<T>(1)
		{
			value
		};
		lock (m_syncRoot)
		{
			toRemove.Add(this[index]);
			base.SetItem(index, value);
		}
		OnCollectionChanged(NotifyCollectionChangedAction.Replace, toAdd, index, toRemove, index);
	}

    public T[] ToArray()
    {
        lock (m_syncRoot)
        {
            T[] result = new T[Count];
            CopyTo(result, 0);
            return result;   
        }
    }

	protected void OnCollectionChanged(NotifyCollectionChangedAction action, IList? newItems, int newStartingIndex, IList? oldItems, int oldStartingIndex) => CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, newItems, newStartingIndex, oldItems, oldStartingIndex));
}
