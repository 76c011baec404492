/*
 * Base for report items that carry a Guid identifier and a map of named string assets, and that
 * round-trip through XML. The element name is the runtime type name: Serialize writes that name
 * with an ID attribute and an optional Assets child. The XElement constructor accepts only an
 * element of that same name and throws otherwise. Subclasses supply GenerateLabels.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;

using NodaTime;

using Mirotix.Platform.Xml;

namespace Mirotix.Shared.Report.Version2
{
    public abstract class AbstractItem
    {
        public Guid ID;
        public Dictionary<string, string> Assets = new Dictionary<string, string>();

        public abstract Dictionary<Label, string> GenerateLabels(State state, List<Tuple<Device, DeviceDetails>> devices, FormatOptions formatOptions);

        /// <summary>
        /// Copies the entries, so later changes to the caller's dictionary do not reach Assets. A
        /// null argument leaves Assets empty.
        /// </summary>
        public AbstractItem(Guid id, IDictionary<string, string> assets)
        {
            ID = id;

            if (assets != null)
            {
                foreach (var asset in assets)
                {
                    Assets[asset.Key] = asset.Value;
                }
            }
        }

        public AbstractItem(XElement element)
        {
            Assets = new Dictionary<string, string>();

            if (element.Name.LocalName != this.GetType().Name)
            {
                throw new ArgumentException();
            }

            ID = element.Attribute("ID").Convert<Guid>();

            Assets.Clear();
            string assetValue;
            if (element.Element("Assets") != null)
            {
                foreach (var subelement in element.Element("Assets").Elements())
                {
                    // Children whose value cannot be converted are skipped, and a repeated child
                    // name makes Add throw.
                    if (subelement.TryConvert<string>(out assetValue))
                    {
                        Assets.Add(subelement.Name.LocalName, assetValue);
                    }
                }
            } 
        }

        public virtual XElement Serialize()
        {
            XElement element = new XElement(this.GetType().Name,
                    new XAttribute("ID", ID)
                );

            // An empty map writes no Assets element, and the reading constructor treats a missing
            // element as no assets. Each key must be a valid XML element name.
            if (Assets.Count > 0)
            {
                element.Add(new XElement("Assets",
                        Assets.Select((pair) => new XElement(pair.Key, pair.Value)))
                    );
            }

            return element;
        }
    }
}
