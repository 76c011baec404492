/*
 * Serializes a sorted list as a uint count, then key and value pairs in key order via Serializer.
 * The same layout is read back, adding to existing entries.
 */
using System.Collections.Generic;

using static Gardezo.Platform.Serializer;

namespace Gardezo.Platform.Collections;

/// <summary>
/// Allows SortedLists to be serialized
/// </summary>
/// <typeparam name="TKey"></typeparam>
/// <typeparam name="TValue"></typeparam>
public class SerializableSortedList<TKey, TValue> : SortedList<TKey, TValue>, ISerializable
where TKey : new()
where TValue : new()
{
	public SerializableSortedList() { }

	public SerializableSortedList(IComparer<TKey> comparer)
	: base(comparer) { }

	public SerializableSortedList(IDictionary<TKey, TValue> dictionary)
	: base(dictionary) { }

	public byte[] Serialize(Queue<Precision> precisions)
	{
		var o = new List<byte>();

		// Count
		o.AddRange(Serializer.Serialize((uint)Count));

		// Items
		foreach (TKey k in Keys)
		{
			// One fresh queue copy per entry is shared by its key and value, and Deserialize
			// mirrors this so reads line up with writes.
			Queue<Precision> p = new(precisions);
			o.AddRange(Serializer.Serialize(k, p));
			o.AddRange(Serializer.Serialize(this[k], p));
		}

		return [.. o];
	}

	public void Deserialize(byte[] bytes, ref int index, Queue<Precision> precisions, int version)
	{
		uint count = Serializer.Deserialize<uint>(bytes, ref index);

		for (var i = 0; i < count; i++)
		{
			Queue<Precision> p = new(precisions);
			TKey key = Serializer.Deserialize<TKey>(bytes, ref index, p);
			TValue value = Serializer.Deserialize<TValue>(bytes, ref index, p);
			// Add rejects a key that is already in the list, whether it was read earlier or
			// present before the call.
			Add(key, value);
		}
	}
}
