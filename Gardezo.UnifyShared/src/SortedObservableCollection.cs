/*
 * Observable collection that keeps its items in ascending CompareTo order and rejects duplicates,
 * because every insertion goes through this InsertItem override.
 */
using System;
using System.Collections.ObjectModel;

namespace Gardezo.UnifyShared
{
    public class SortedObservableCollection<T> : ObservableCollection<T>
        where T : IComparable
    {
        /// <summary>
        /// The requested index is ignored. A linear scan inserts before the first larger item, so
        /// inserting 3 into [1, 4, 5] lands at index 1, and an equal item throws.
        /// </summary>
        protected override void InsertItem(int index, T item)
        {
            for (int i = 0; i < Count; i++)
            {
                switch (Math.Sign(this[i].CompareTo(item)))
                {
                    case 0:
                        throw new InvalidOperationException("Cannot insert duplicated items");
                    case +1:
                        base.InsertItem(i, item);
                        return;
                    case -1:
                        continue;
                }
            }
            base.InsertItem(Count, item);
        }
    }
}
