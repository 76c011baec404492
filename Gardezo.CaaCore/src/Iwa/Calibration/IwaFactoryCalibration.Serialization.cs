/*
 * Writes and reads the iWA factory calibration. It holds the due and calibration dates, an event
 * identifier, the reverse power, forward power and phase sections, and the reference plane
 * section. Deserialize reads the fields in the order Serialize writes them and passes the file
 * version to each section.
 */
using System;
using System.Collections.Generic;
using Gardezo.CaaCore.Calibration;
using Gardezo.Platform;

namespace Gardezo.CaaCore.Iwa.Calibration
{
    /// <summary>
    /// File layout of the iWA factory calibration: due date, calibration date, calibration event,
    /// then the reverse power, forward power and phase sections, and from VERSION_9 on the
    /// reference plane.
    /// </summary>
    public partial class IwaFactoryCalibration
    {
        /// <summary>
        /// The reference plane section is always written, after phase.
        /// </summary>
        protected override byte[] Serialize()
        {
            var data = new List<byte>();
            data.AddRange(Serializer.Serialize(DueDate));
            data.AddRange(Serializer.Serialize(CalDate));
            data.AddRange(Serializer.Serialize(CalibrationEventId));
            data.AddRange(Serializer.Serialize(ReversePowerData));
            data.AddRange(Serializer.Serialize(ForwardPowerData));
            data.AddRange(Serializer.Serialize(PhaseData));
            data.AddRange(Serializer.Serialize(ReferencePlaneData));
            return data.ToArray();
        }

        /// <summary>
        /// The version argument picks the section layout, and it decides whether a reference plane
        /// section is present.
        /// </summary>
        protected override void Deserialize(byte[] bytes, ref int index, int version)
        {
            DueDate = Serializer.Deserialize<DateTime>(bytes, ref index);
            CalDate = Serializer.Deserialize<DateTime>(bytes, ref index);
            CalibrationEventId = Serializer.Deserialize<int>(bytes, ref index);
            ReversePowerData = Serializer.Deserialize<IwaReversePowerData>(bytes, ref index, version);
            ForwardPowerData = Serializer.Deserialize<IwaForwardPowerData>(bytes, ref index, version);
            PhaseData = Serializer.Deserialize<IwaPhaseData>(bytes, ref index, version);
            // For a version below VERSION_9 nothing is read for this field and a new, empty
            // CaaReferencePlaneData is used instead.
            ReferencePlaneData = version >= VERSION_9
                ? Serializer.Deserialize<CaaReferencePlaneData>(bytes, ref index, version)
                : new CaaReferencePlaneData();
        }
    }
}
