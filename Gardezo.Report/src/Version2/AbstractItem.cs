/*
 * Base for report items that carry a GUID and a string-keyed asset map and round-trip through XML.
 * Subclasses produce labels from state, device pairs and format options. The XElement constructor
 * reads what Serialize writes, and both use the runtime type name as the element name, so each
 * subclass accepts only its own element.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Gardezo.Platform.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Gardezo.Report.Version2 {
    public abstract class AbstractItem {
        public Guid ID;
        public Dictionary<string, string> Assets = new Dictionary<string, string>();

        public abstract Dictionary<Label, string> GenerateLabels(State state, List<Tuple<Device, DeviceDetails>> devices, FormatOptions formatOptions);

        /// <summary>
        /// Assets are copied entry by entry, so later changes to the passed dictionary do not reach
        /// the item; null leaves the map empty.
        /// </summary>
        public AbstractItem(Guid id, IDictionary<string, string> assets) {
            ID = id;
            if (assets != null) {
                foreach (KeyValuePair<string, string> asset in assets) {
                    Assets[asset.Key] = asset.Value;
                }
            }
        }

        public AbstractItem(XElement element) {
            Assets = new Dictionary<string, string>();

            // The element name must equal the concrete type name, otherwise ArgumentException is
            // thrown.
            if (element.Name.LocalName != GetType().Name) {
                throw new ArgumentException();
            }

            ID = element.Attribute("ID").Convert<Guid>();

            Assets.Clear();
            string asset;
            if (element.Element("Assets") != null) {
                foreach (XElement assetElement in element.Element("Assets").Elements()) {
                    // Only children that convert to a string are kept; Add throws if two children
                    // share a name.
                    if(assetElement.TryConvert<string>(out asset)) {
                        Assets.Add(assetElement.Name.LocalName, asset);
                    }
                }
            }
        }

        public virtual XElement Serialize() {
            XElement res = new XElement(GetType().Name,
                new XAttribute("ID", ID));

            // An empty asset map writes no Assets element, and the XElement constructor handles
            // its absence.
            if (Assets.Count > 0) {
                res.Add(new XElement("Assets", Assets.Select(pair => new XElement(pair.Key, pair.Value))));
            }
            
            return res;
        }
    }
}
