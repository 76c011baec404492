using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gardezo.Report.Version1
{
	/// <summary>
	///   A test instrument identified by serial number and model.
	/// </summary>
	[Serializable]
	public class Device
	{
		/// <summary>
		/// Serialized under the attribute "ID", so renaming the property leaves the XML unchanged.
		/// </summary>
		[XmlAttribute("ID")]
		public string SerialNumber { get; set; }

		[XmlAttribute("Model")]
		public string Model { get; set; }

		public List<DeviceDetail> Details { get; set; }

		public Device()
		{
			Details = new List<DeviceDetail>();
		}
	}
}
