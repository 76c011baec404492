/*
 * Holds the data shared by every report item. Device detail and state links are each kept twice:
 * as an object reference that XML skips, and as a Guid attribute that XML writes. Each Guid getter
 * prefers the linked object's ID.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Gardezo.Platform;

namespace Gardezo.Report.Version1
{
	/// <summary>
	///   Base class of all items that can appear in a report.
	/// </summary>
	[Serializable]
	public abstract class AbstractReportItem
	{
		private DateTime m_time;
		private Guid m_deviceDetailID;
		private Guid m_stateID;

		[XmlIgnore]
		public int ID;

		[XmlAttribute("DeviceDetailID")]
		public Guid DeviceDetailID
		{
			get
			{
				if (DeviceDetail != null)
					return DeviceDetail.ID;
				return m_deviceDetailID;
			}
			set
			{
				m_deviceDetailID = value;
				// Setting an ID that differs from the linked detail's ID drops the link, so the
				// getter then returns the stored ID.
				if (DeviceDetail != null && DeviceDetail.ID != value)
					DeviceDetail = null;
			}
		}

		[XmlAttribute("StateID")]
		public Guid StateID
		{
			get
			{
				if (State != null)
					return State.ID;
				return m_stateID;
			}
			set
			{
				m_stateID = value;
				if (State != null && State.ID != value)
					State = null;
			}
		}

		[XmlElement("Tag")]
		public List<string> Tags { get; set; }

		[XmlElement("Location")]
		public Location Location { get; set; }

		/// <summary>
		///   Time of the item, stored in UTC.
		/// </summary>
		[XmlAttribute("Time")]
		public DateTime Time
		{
			get
			{
				return m_time;
			}
			set
			{
				// Unspecified kind is rejected because ToUniversalTime would treat it as local
				// time.
				if (value.Kind == DateTimeKind.Unspecified)
					throw new ArgumentException("DateTime kind must be specified.", "value");
				m_time = value.ToUniversalTime();
			}
		}

		[XmlAttribute("Comment")]
		public string Comment { get; set; }

		[XmlIgnore]
		public DeviceDetail DeviceDetail { get; set; }

		[XmlIgnore]
		public State State { get; set; }

		public AbstractReportItem()
		{
			Tags = new List<string>();
		}
	}
}
