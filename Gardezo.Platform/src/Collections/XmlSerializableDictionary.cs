/*
 * Lets XmlSerializer read and write a Dictionary under a "Dictionary" root, handing both
 * directions to XmlDictionarySerializer. GetSchema returns null, as IXmlSerializable allows.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Gardezo.Platform.Collections;

[Serializable]
[XmlRoot("Dictionary")]
public class XmlSerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
{
	public XmlSchema? GetSchema() => null;
	public void ReadXml(XmlReader reader) => XmlDictionarySerializer.ReadXml(reader, this);
	public void WriteXml(XmlWriter writer) => XmlDictionarySerializer.WriteXml(writer, this);
}
