/*
 * Reads and writes any IDictionary as a run of Item elements. Each Item holds a Key and a Value
 * element, whose content comes from an XmlSerializer for that type. WriteXml emits only the items
 * and leaves the wrapper element to its caller; ReadXml consumes the wrapper's start and end tags
 * as well.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;

namespace Gardezo.Platform.Collections;

public static class XmlDictionarySerializer
{
	private const string ITEM_ELEMENT = "Item";
	private const string KEY_ELEMENT = "Key";
	private const string VALUE_ELEMENT = "Value";

	public static void ReadXml<TKey, TValue>(XmlReader reader, IDictionary<TKey, TValue> dict)
	{
		XmlSerializer ks = new(typeof(TKey));
		XmlSerializer vs = new(typeof(TValue));

		// An empty wrapper such as <Dictionary/> has no end tag, so it is only read past.
		bool wasEmpty = reader.IsEmptyElement;
		reader.Read();

		if (wasEmpty) { return; }

		// Loops over Item elements until the wrapper's end tag. dict.Add throws on a repeated key.
		while (reader.NodeType != XmlNodeType.EndElement)
		{
			reader.ReadStartElement(ITEM_ELEMENT);

			reader.ReadStartElement(KEY_ELEMENT);
			TKey key = (TKey)ks.Deserialize(reader)!;
			reader.ReadEndElement();

			reader.ReadStartElement(VALUE_ELEMENT);
			TValue value = (TValue)vs.Deserialize(reader)!;
			reader.ReadEndElement();

			dict.Add(key, value);

			reader.ReadEndElement();
			// Skips whitespace so the loop test sees the next Item or the wrapper's end tag.
			reader.MoveToContent();
		}

		reader.ReadEndElement();
		reader.MoveToContent();
	}

	public static void WriteXml<TKey, TValue>(XmlWriter writer, IDictionary<TKey, TValue> dict)
	{
		XmlSerializer ks = new(typeof(TKey));
		XmlSerializer vs = new(typeof(TValue));

		foreach (KeyValuePair<TKey, TValue> pair in dict)
		{
			writer.WriteStartElement(ITEM_ELEMENT);

			writer.WriteStartElement(KEY_ELEMENT);
			ks.Serialize(writer, pair.Key);
			writer.WriteEndElement();

			writer.WriteStartElement(VALUE_ELEMENT);
			vs.Serialize(writer, pair.Value);
			writer.WriteEndElement();

			writer.WriteEndElement();
		}
	}
}
