/*
 * Records a device's software versions and calibration due date under a fresh Guid. Equality
 * ignores that Guid, so details with different IDs can be equal.
 */
using System;
using System.Xml.Serialization;

namespace Gardezo.Report.Version1
{
	/// <summary>
	///   Software and calibration details of a device.
	/// </summary>
	[Serializable]
	public class DeviceDetail
	{
		[XmlAttribute("ID")]
		public Guid ID { get; set; }

		[XmlAttribute("SWVersions")]
		public string SoftwareVersions { get; set; }

		[XmlAttribute("CalDueDate")]
		public string CalibrationDueDate { get; set; }

		[XmlIgnore]
		public Device Device { get; set; }

		public DeviceDetail()
		{
			ID = Guid.NewGuid();
		}

		public override bool Equals(object obj)
		{
			if (obj is DeviceDetail)
			{
				DeviceDetail other = (DeviceDetail)obj;
				return other.SoftwareVersions == SoftwareVersions && other.CalibrationDueDate == CalibrationDueDate;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Adds the two string hashes, with null counting as zero, which matches Equals
			// comparing only these two strings.
			return (SoftwareVersions == null ? 0 : SoftwareVersions.GetHashCode()) + (CalibrationDueDate == null ? 0 : CalibrationDueDate.GetHashCode());
		}
	}
}
