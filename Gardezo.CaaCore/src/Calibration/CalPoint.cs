using System;
using System.Collections.Generic;
using Gardezo.Platform;
using static Gardezo.Platform.Serializer;

namespace Gardezo.CaaCore.Calibration
{
    /// <summary>
    /// CalPoint represents the raw and calibrated values for a given calibration data point.
    /// All values are stored in linear units.
    /// This class is used to represent arbitrary calibration data.
    /// If factory cal data is stored into this type of calibration data, the Attenuation will be actual optical power attenuation, 
    /// rather than eyelet attenuation.
    /// </summary>
    [Serializable, Preserve(AllMembers=true)]
    public class CalPoint : ISerializable
    {

        public enum Property
        {
            Raw,
            Calibrated,
            Attenuation,
            Error,
            Temperature
        }

        /// <summary>
        /// There is one slot per Property value, indexed by the enum's integer value. A property
        /// that has never been set stays null.
        /// </summary>
        /// <summary>
        /// Precision the calibration tables pass when they serialize lists of points; it applies
        /// to the frequency keys, since the points write their own fields.
        /// </summary>
        public static readonly Precision DefaultSerializedPrecision = Precision.AsIs;

        internal Double?[] m_values = new Double?[Enum.GetValues(typeof(Property)).Length];

        public CalPoint()
        {
        }

        /// <summary>
        /// Uncalibrated raw A/D (Analog/Digital) value.  This value represents the raw 'meter' reading. 
        /// </summary>
        public double Raw
        {
            // An unset value reads as 0 here, while Attenuation, Error and Temperature expose null
            // instead.
            get { return m_values[(int)Property.Raw].GetValueOrDefault(); }
            set { m_values[(int)Property.Raw] = value; }
        }

        /// <summary>
        /// Calibrated linear value.
        /// </summary>
        public double Calibrated
        {
            get { return m_values[(int)Property.Calibrated].GetValueOrDefault(); }
            set { m_values[(int)Property.Calibrated] = value; }
        }

        /// <summary>
        /// Linear attenuation value.  Ratio of input power to output power.  Should be greater than 1 if this is the
        /// attenuation from a particular loss element, Or should have value 1 if this is double the Power 
        /// measured directly from a meter.
        /// </summary>
        public Double? Attenuation
        {
            get { return m_values[(int)Property.Attenuation]; }
            set { m_values[(int)Property.Attenuation] = value; }
        }

        /// <summary>
        /// Calibration error, in power units (dB, or dBm, depending on other CalPoints as well),
        /// excluding frequency dependent power variation.
        /// </summary>
        public Double? Error
        {
            get { return m_values[(int)Property.Error]; }
            set { m_values[(int)Property.Error] = value; }
        }

        public Double? Temperature
        {
            get { return m_values[(int)Property.Temperature]; }
            set { m_values[(int)Property.Temperature] = value; }
        }

        #region ISerializable Members

        /// <summary>
        /// Only Raw and Calibrated are written. Attenuation, Error and Temperature are not
        /// serialized, and the precision queue is not consulted.
        /// </summary>
        public virtual byte[] Serialize(Queue<Precision> precision)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(Serializer.Serialize(Raw, Precision.BP26));
            bytes.AddRange(Serializer.Serialize(Calibrated));
            return bytes.ToArray();
        }

        /// <summary>
        /// The field order and precisions must mirror Serialize: Raw at BP26, then Calibrated at
        /// the default. The version argument is not used.
        /// </summary>
        public virtual void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version)
        {
            Raw = Serializer.Deserialize<double>(bytes, ref index, Precision.BP26);
            Calibrated = Serializer.Deserialize<double>(bytes, ref index);
        }

        #endregion
    }
}
