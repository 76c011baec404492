/*
 * Holds items for the consecutive logical indices First..Last in a list that may wrap. Positions
 * before Z hold indices from First upward, and positions from Z on hold 0..Last. With no wrap, Z
 * is at most 0 and position p holds index p - Z. Update patches or extends the list from another
 * segment by index, and Indexed pairs each item with its index. Linearised reads the list rotated
 * to start at Head, and Resized copies out the items just before Head. Head is a list position,
 * separate from First.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon
{
    public class Segment<T>
    {
        public Segment()
        {
        }

        public Segment(List<T> items, int first, int last, int head)
        {
            Items = items;
            First = first;
            Last = last;
            Head = head;
        }

        public Segment(T item, int index, int head) : this(new List<T>() {item}, index, index, head)
        {
        }

        public Segment(Segment<T> s) : this(new List<T>(s.Items), s.First, s.Last, s.Head)
        {
        }

        private class Indexer : IEnumerable<KeyValuePair<int, T>>
        {
            private Segment<T> m_outer;

            public Indexer(Segment<T> outer)
            {
                m_outer = outer;
            }

            public IEnumerator<KeyValuePair<int, T>> GetEnumerator()
            {
                // Example: 5 items with First 3 and Last 1 give Z 3, so positions 0..4 yield
                // indices 3, 4, 5, 0, 1.
                int i, y = m_outer.Z;
                for (i = 0; i < m_outer.Items.Count; i++)
                {
                    int j = i < y ? i + m_outer.First : i - y;
                    yield return new KeyValuePair<int, T>(j, m_outer.Items[i]);
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        private class Lineariser : IReadOnlyList<T>
        {
            private Segment<T> m_outer;

            public Lineariser(Segment<T> outer)
            {
                m_outer = outer;
            }

            public int Count
            {
                get
                {
                    return m_outer.Items.Count;
                }
            }

            /// <summary>
            /// Index k reads position (Head + k) mod Count, so 5 items with Head 2 read positions
            /// 2, 3, 4, 0, 1 for k 0..4; the enumerator below yields the same order.
            /// </summary>
            public T this[int index]
            {
                get
                {
                    return m_outer.Items[(m_outer.Head + index) % m_outer.Items.Count];
                }
            }

            public IEnumerator<T> GetEnumerator()
            {
                for (int i = m_outer.Head; i < m_outer.Items.Count; ++i)
                {
                    yield return m_outer.Items[i];
                }
                if (m_outer.Head > 0)
                {
                    for (int i = 0; i < m_outer.Head; ++i)
                    {
                        yield return m_outer.Items[i];
                    }
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        [JsonIgnore]
        public IEnumerable<KeyValuePair<int, T>> Indexed
        {
            get 
            {
                return new Indexer(this);
            }
        }

        [JsonIgnore]
        public IReadOnlyList<T> Linearised
        {
            get
            {
                return new Lineariser(this);
            }
        }

        /// <summary>
        /// Counts the positions before index 0 in a wrapped list. It is zero or negative when the
        /// list does not wrap; for example, 5 items with Last 6 give -2, which puts index 2 at
        /// position 0.
        /// </summary>
        private int Z
        {
            get 
            {
                return Items.Count - 1 - Last;
            }
        }

        /// <summary>
        /// Maps each incoming index to a position with the inverse of Indexed. Indices that land
        /// inside the list overwrite in place, and the others are appended and become Last. Z is
        /// read once before the loop, so appends do not move where wrapped indices map. Head is
        /// then taken from s.
        /// </summary>
        public void Update(Segment<T> s)
        {
            int z = Z;
            foreach (var (i, value) in s.Indexed)
            {
                int j = i >= First ? i - First : i + z;
                if (0 <= j && j < Items.Count)
                {
                    Items[j] = value;
                }
                else
                {
                    Last = i;
                    Items.Add(value);
                }
            }
            Head = s.Head;
        }

        /// <summary>
        /// Returns a new unwrapped segment (First 0, Head 0) holding the size items just before
        /// Head, in order; size is capped at Count. Example: 5 items, Head 2 and size 3 give e 4
        /// and b 2, which copies positions 4, 0, 1.
        /// </summary>
        public Segment<T> Resized(int size)
        {
            if (size > Items.Count)
            {
                size = Items.Count;
            }
            int b, e = (Head + Items.Count - size) % Items.Count;
            b = (e + size) % Items.Count;
            List<T> items = new(size);
            // e < b means the run does not cross the end of the list; otherwise it is copied in
            // two parts.
            if (e < b)
            {
                for (int i = e; i < b; ++i)
                {
                    items.Add(Items[i]);
                }
            }
            else
            {
                for (int i = e; i < Items.Count; ++i)
                {
                    items.Add(Items[i]);
                }
                for (int i = 0; i < b; ++i)
                {
                    items.Add(Items[i]);
                }
            }
            return new Segment<T>(items, 0, items.Count - 1, 0);
        }

        public List<T> Items { get; set; }
        public int First { get; set; }
        public int Last { get; set; }
        public int Head { get; set; }
    }
}
