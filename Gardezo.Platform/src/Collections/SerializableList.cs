/*
 * Writes a list as a uint count followed by each item through Serializer. Deserialize reads the
 * same layout back, appending the items after any already in the list.
 */
using System.Collections.Generic;

using static Gardezo.Platform.Serializer;

namespace Gardezo.Platform.Collections;

/// <summary>
/// Allows lists to be serialized
/// </summary>
/// <typeparam name="T"></typeparam>
public class SerializableList<T> : List<T>, ISerializable where T : new()
{
	public SerializableList()
	: base() { }

	public SerializableList(IEnumerable<T> collection)
	: base(collection) { }

	public SerializableList(int capacity)
	: base(capacity) { }

	public byte[] Serialize(Queue<Precision> precisions)
	{
		var o = new List<byte>();

		// Count
		o.AddRange(Serializer.Serialize((uint)Count));

		// Items
		foreach (var item in this)
		{
			// Each item gets its own fresh copy of the precision queue, so every item starts from
			// the same queue contents.
			o.AddRange(Serializer.Serialize(item, new Queue<Precision>(precisions)));
		}

		return [.. o];
	}

	public void Deserialize(byte[] bytes, ref int index, Queue<Precision> precisions, int version)
	{
		// Items are read one after another from the shared index, so the layout must match
		// Serialize exactly.
		uint count = Serializer.Deserialize<uint>(bytes, ref index);

		for (var i = 0; i < count; i++)
		{
			T item = Serializer.Deserialize<T>(bytes, ref index, new Queue<Precision>(precisions));
			Add(item);
		}
	}
}
