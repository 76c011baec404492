/*
 * Describes a power measurement by type, unit and optional range, and round-trips it through a
 * "PowerMeasurement" element with Type and Unit as attributes. Matches compares all three fields
 * exactly, with no unit conversion.
 */
using Gardezo.Platform;
using Gardezo.Platform.Xml;

using System;
using System.Xml.Linq;

using Range = Gardezo.Platform.Range;

namespace Gardezo.Report.Version2
{
    public class PowerMeasurement
    {
        public PowerMeasurementType Type;
        public Gardezo.Platform.Units.Unit Unit;
        public Range Range;

        /// <summary>
        /// Range is left null here and is set only from XML or by assignment.
        /// </summary>
        public PowerMeasurement(PowerMeasurementType type, Gardezo.Platform.Units.Unit unit)
        {
            this.Type = type;
            this.Unit = unit;
        }

        public PowerMeasurement(XElement element)
        {
            if (element.Name.LocalName != "PowerMeasurement") throw new ArgumentException();
            this.Type = element.Attribute("Type").Convert<PowerMeasurementType>();
            this.Unit = element.Attribute("Unit").Convert<Gardezo.Platform.Units.Unit>();
            element.TryConvertValue("Range", out this.Range);
        }

        public XElement Serialize()
        {
            var element = new XElement("PowerMeasurement",
                new XAttribute("Type", this.Type),
                new XAttribute("Unit", this.Unit)
            );
            element.TryAdd("Range", this.Range);
            return element;
        }

        public bool Matches(PowerMeasurement other)
        {
            if (object.ReferenceEquals(other, this)) return true;
            try
            {
                // Two null ranges match through ReferenceEquals. A non-null other range must Equal
                // this one. An ArgumentException from that comparison is reported as no match.
                return (other != null) &&
                    (other.Type == this.Type) &&
                    (other.Unit == this.Unit) &&
                    ((object.ReferenceEquals(other.Range, this.Range)) ||
                     (other.Range != null && other.Range.Equals(this.Range))
                    );
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
