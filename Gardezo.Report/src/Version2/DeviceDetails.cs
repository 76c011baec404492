/*
 * Stores one device record: software versions, an optional calibration due date, an optional
 * calibration date and an optional signature, keyed by a Guid. A record is built fresh, converted
 * from a Version 1 detail, or read from a "DeviceDetails" element. Serialize writes ID and
 * SWVersions as attributes and hands the three optional values to TryAdd. Matches compares every
 * field except Id.
 */
using Gardezo.Platform.Xml;

using System;
using System.Xml.Linq;

namespace Gardezo.Report.Version2
{
    public class DeviceDetails
    {
        public Guid Id;
        public string SoftwareVersions;
        public DateTime? CalibrationDue;
        public DateTime? CalibrationDate;
        public string Signature;

        public DeviceDetails(string softwareVersions, DateTime? calDue, DateTime? calDate, string signature = null)
        {
            // Each new record gets a fresh Guid, so two records with identical values still have
            // distinct Ids.
            this.Id = Guid.NewGuid();
            this.SoftwareVersions = softwareVersions;
            this.CalibrationDue = calDue;
            this.CalibrationDate = calDate;
            this.Signature = signature;
        }

        public DeviceDetails(Version1.DeviceDetail deviceDetail)
        {
            this.Id = deviceDetail.ID;
            this.SoftwareVersions = deviceDetail.SoftwareVersions;
            // DateTime.Parse uses the current culture; a null or unparsable due date is swallowed
            // and leaves CalibrationDue null.
            try
            {
                var temp = DateTime.Parse(deviceDetail.CalibrationDueDate);
                // A parsed value with unspecified kind is treated as local time and shifted to
                // UTC.
                this.CalibrationDue = ((DateTime?)temp.ToUniversalTime());
            }
            catch { }
            // Version 1 details carry no calibration date or signature, so both start null.
            this.CalibrationDate = null;
            this.Signature = null;
        }

        public DeviceDetails(XElement element)
        {
            if (element.Name.LocalName != "DeviceDetails") throw new ArgumentException();
            this.Id = element.Attribute("ID").Convert<Guid>();
            this.SoftwareVersions = element.Attribute("SWVersions").Convert<string>();
            element.TryConvertValue("CalDue", out this.CalibrationDue);
            element.TryConvertValue("CalDate", out this.CalibrationDate);
            element.TryConvertValue("Signature", out this.Signature);
        }

        public XElement Serialize()
        {
            var element = new XElement("DeviceDetails",
                new XAttribute("ID", this.Id),
                new XAttribute("SWVersions", this.SoftwareVersions)
            );
            // An unset date is passed as a plain null object rather than a boxed empty nullable.
            element.TryAdd("CalDue", this.CalibrationDue.HasValue ? this.CalibrationDue.Value : (object)null);
            element.TryAdd("CalDate", this.CalibrationDate.HasValue ? this.CalibrationDate.Value : (object)null);
            element.TryAdd("Signature", this.Signature);
            return element;
        }

        /// <summary>
        /// Id is left out, so records with different Ids but equal values match.
        /// </summary>
        public bool Matches(DeviceDetails details)
        {
            return (
                details != null &&
                (this.SoftwareVersions == details.SoftwareVersions) &&
                (this.CalibrationDue == details.CalibrationDue) &&
                (this.CalibrationDate == details.CalibrationDate) &&
                (this.Signature == details.Signature)
            );
        }
    }
}
