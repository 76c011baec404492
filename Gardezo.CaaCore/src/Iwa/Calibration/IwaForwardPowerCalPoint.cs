using Gardezo.CaaCore.Calibration;
using Gardezo.Platform;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.CaaCore.Iwa.Calibration
{
    /// <summary>
    /// Define cal point settings for iwa forward power calibration.
    /// </summary>
    public class IwaForwardPowerCalPoint : CalPoint
    {
        /// <summary>
        /// Serialize the cal point values into bytes.
        /// </summary>
        /// <param name="precision">Expected serialization precision to use</param>
        /// <returns>Serialized bytes</returns>
        public override byte[] Serialize(System.Collections.Generic.Queue<Serializer.Precision> precision)
        {
            List<byte> bytes = new List<byte>();

            // Fields are written in a fixed order and precision (Raw precise, then Calibrated and
            // Attenuation medium), and Deserialize must read them back the same way.
            bytes.AddRange(Serializer.Serialize(Raw, Serializer.Precision.Double));
            bytes.AddRange(Serializer.Serialize(Calibrated, Serializer.Precision.Single));
            bytes.AddRange(Serializer.Serialize(Attenuation, Serializer.Precision.Single));
            return bytes.ToArray();
        }


        /// <summary>
        /// Deserialize bytes into a cal point - initializes state settings
        /// </summary>
        /// <param name="bytes">Bytes to deserialize from</param>
        /// <param name="index">Current index within the byte array for deserialization</param>
        /// <param name="precision">Expected deserialization precision to use</param>
        /// <param name="version">Version of the factory cal file</param>
        public override void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precision, int version)
        {
            // The supplied precision queue and the file version are ignored. Every supported
            // version uses this layout.
            Raw = Serializer.Deserialize<double>(bytes, ref index, Serializer.Precision.Double);
            Calibrated = Serializer.Deserialize<double>(bytes, ref index, Serializer.Precision.Single);
            Attenuation = Serializer.Deserialize<double>(bytes, ref index, Serializer.Precision.Single);
        }
    }
}
