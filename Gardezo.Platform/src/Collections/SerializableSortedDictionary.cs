/*
 * Writes a sorted dictionary as a uint count followed by each key and its value, in key order,
 * using Serializer. Deserialize reads that layout back into this dictionary, adding to any entries
 * it already holds.
 */
using System.Collections.Generic;

using static Gardezo.Platform.Serializer;

namespace Gardezo.Platform.Collections;

/// <summary>
/// Allows SortedDictionaries to be serialized
/// </summary>
/// <typeparam name="TKey"></typeparam>
/// <typeparam name="TValue"></typeparam>
public class SerializableSortedDictionary<TKey, TValue> : SortedDictionary<TKey, TValue>, ISerializable
where TKey : new()
{
	public SerializableSortedDictionary() { }

	public SerializableSortedDictionary(IComparer<TKey> comparer)
	: base(comparer) { }

	public SerializableSortedDictionary(IDictionary<TKey, TValue> dictionary)
	: base(dictionary) { }

	public byte[] Serialize(Queue<Precision> precisions)
	{
		var o = new List<byte>();

		// Count
		o.AddRange(Serializer.Serialize((uint)Count));

		// Items
		foreach (TKey k in Keys)
		{
			// The key and value of one entry share a single copy of the precision queue, made
			// fresh per entry. Deserialize copies the queue the same way, so both sides stay
			// aligned.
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
			// Add throws on a key that is already present, including one that was there before
			// reading began.
			Add(key, value);
		}
	}
}
