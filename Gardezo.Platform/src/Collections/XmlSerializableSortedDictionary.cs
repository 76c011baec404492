/*
 * Lets XmlSerializer handle a SortedDictionary under a "SortedDictionary" root through
 * XmlDictionarySerializer, writing items in key order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Gardezo.Platform.Collections;

[Serializable]
[XmlRoot("SortedDictionary")]
public class XmlSerializableSortedDictionary<TKey, TValue> : SortedDictionary<TKey, TValue>, IXmlSerializable
{
	public XmlSchema? GetSchema() => null;
	public void ReadXml(XmlReader reader) => XmlDictionarySerializer.ReadXml(reader, this);
	public void WriteXml(XmlWriter writer) => XmlDictionarySerializer.WriteXml(writer, this);
}
