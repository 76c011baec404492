/*
 * Serializes a SortedList to XML through XmlDictionarySerializer. It uses the same
 * "SortedDictionary" root name and item layout as the sorted dictionary form.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Gardezo.Platform.Collections;

[Serializable]
[XmlRoot("SortedDictionary")]
public class XmlSerializableSortedList<TKey, TValue> : SortedList<TKey, TValue>, IXmlSerializable
{
	public XmlSchema? GetSchema() => null;
	public void ReadXml(XmlReader reader) => XmlDictionarySerializer.ReadXml(reader, this);
	public void WriteXml(XmlWriter writer) => XmlDictionarySerializer.WriteXml(writer, this);
}
