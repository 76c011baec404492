using System.Xml;
using System.Xml.Serialization;

namespace Gardezo.Platform
{
	public class XmlUtilities
	{
		[System.Serializable]
		[System.Xml.Serialization.XmlRoot("Outer")]
		public class Outer<T>
		{
			public T Inner;
		}

		/// <summary>
		/// The object is wrapped so its serialised form lands in a known "Outer/Inner" element,
		/// letting its content be copied under the caller's element.
		/// </summary>
		public static void Serialise<T>(T obj, XmlElement to)
		{
			var outer = new Outer<T>() { Inner = obj };
			var stringWriter = new StringWriter();
			new XmlSerializer(typeof(Outer<T>)).Serialize(stringWriter, outer);

			// Copy the Element node from the deserialisation bodge wrapper
			var docFrag = to.OwnerDocument.CreateDocumentFragment();
			docFrag.InnerXml = stringWriter.ToString();
			// docFrag.InnerXml will now have Outer/Inner
			// Grabbing the Inner child will give us the root XmlElement from the serialisation of the source object.
			var elem = docFrag.SelectSingleNode("Outer/Inner");
			// Copy the child node and each of its attributes.
			to.InnerXml = elem.InnerXml;
			foreach (XmlAttribute attribute in elem.Attributes)
			{
				to.SetAttributeNode(attribute.Clone() as XmlAttribute);
			}
		}
		public static T Deserialise<T>(XmlElement e)
		{
			// If the element name doesn't match the serialiser settings for the object type, you get "There is an error in XML document (0, 0)"
			var type = typeof(T);
			var rootattr = System.Attribute.GetCustomAttribute(type, typeof(XmlRootAttribute)) as XmlRootAttribute;
			string rootName = rootattr is null ? type.Name : rootattr.ElementName;
			// XmlSerializer needs the root name to match the XmlRoot name or type name, so the
			// element is copied under that name.
			e = e.Name != rootName ? CopyElement(e, rootName) : e;
			return (T)new XmlSerializer(type).Deserialize(new XmlNodeReader(e));
		}

		public static XmlElement CopyElement(XmlElement from, string toName)
		{
			return CopyElement(from, toName, from.NamespaceURI);
		}

		public static XmlElement CopyElement(XmlElement from, string toName, string namespaceURI)
		{
			// The copy belongs to the same document but is not attached to any parent.
			var elem = from.OwnerDocument.CreateElement(toName, namespaceURI);
			elem.InnerXml = from.InnerXml;
			foreach (XmlAttribute attribute in from.Attributes)
			{
				elem.SetAttributeNode(attribute.Clone() as XmlAttribute);
			}

			return elem;
		}
	}
}
