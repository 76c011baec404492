using System;
using System.Xml.Serialization;

namespace Gardezo.Report.Version1
{
	/// <summary>
	///   A report item backed by a file in the report directory.
	/// </summary>
	[Serializable]
	public class Asset : AbstractReportItem
	{
		protected const string GardezoNS = "http://www.gardezo.example/gardezo/1.0/";
		protected const string GardezoPrefix = "gardezo";

		[XmlAttribute]
		public string Filename { get; set; }

		[XmlIgnore]
		public bool UseSidecar { get; protected set; }

		public Asset()
		{
			// Plain assets use a sidecar by default. Subclasses clear this in their constructors.
			UseSidecar = true;
		}
	}
}
