/*
 * Holds one report's header fields, written as XML attributes, and its ordered list of items.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gardezo.Report.Version1
{
	/// <summary>
	///   A single report with its header information and items.
	/// </summary>
	[Serializable]
	public class Report
	{
		[XmlAttribute("Site")]
		public string Site { get; set; }

		[XmlAttribute("Operator")]
		public string Operator { get; set; }

		[XmlAttribute("Description")]
		public string Description { get; set; }

		[XmlAttribute("Comments")]
		public string Comments { get; set; }

		[XmlAttribute("Location")]
		public string Location { get; set; }

		[XmlAttribute("Contractor")]
		public string Contractor { get; set; }

		[XmlAttribute("ContractorDetails")]
		public string ContractorDetails { get; set; }

		[XmlAttribute("ProductionTest")]
		public string ProductionTest { get; set; }

		[XmlAttribute("DUTModel")]
		public string DUTModel { get; set; }

		[XmlAttribute("DUTSerialNumber")]
		public string DUTSerialNumber { get; set; }

		[XmlAttribute("Date")]
		public DateTime Date { get; set; }

		/// <summary>
		/// XmlSerializer can only write and read a derived item type inside Items if that type is
		/// listed here. An item of an unlisted subclass makes serialization fail.
		/// </summary>
		[XmlArrayItem(Type = typeof(TestPoint))]
		[XmlArrayItem(Type = typeof(Asset))]
		[XmlArrayItem(Type = typeof(Image))]
		[XmlArrayItem(Type = typeof(PlotImage))]
		public List<AbstractReportItem> Items { get; set; }

		public Report()
		{
			// Items starts as an empty list, so items can be added right after construction.
			Items = new List<AbstractReportItem>();
		}
	}
}
