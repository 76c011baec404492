/*
 * Writes and reads the reference plane data as a flat byte sequence. Deserialize reads the same
 * fields in the same order that Serialize writes them and advances the shared index past each one.
 * The date is always present in the bytes and a preceding flag tells whether it is real. Once both
 * LO side tables have been replaced, Deserialize calls ClearCache.
 */
using System;
using System.Collections.Generic;
using Gardezo.CaaCommon;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.Collections;
using static Gardezo.Platform.Serializer;

namespace Gardezo.CaaCore.Calibration
{
    /// <summary>
    /// Binary form of the reference plane data, used when it travels inside a calibration file.
    /// Field order: date flag and date, temperature, factory flag, then the below-RF and above-RF
    /// tables.
    /// </summary>
    public partial class CaaReferencePlaneData
    {
        public byte[] Serialize(Queue<Precision> precision)
        {
            var bytes = new List<byte>();
            // The flag is written first because a date always follows, even when none is set.
            bytes.AddRange(Serializer.Serialize(CalDate.HasValue));
            // DateTime.MinValue fills the date slot when CalDate is null, so the layout stays
            // fixed.
            bytes.AddRange(Serializer.Serialize(CalDate ?? DateTime.MinValue));
            bytes.AddRange(Serializer.Serialize(Temperature_C));
            bytes.AddRange(Serializer.Serialize(IsFactoryCalibration));
            bytes.AddRange(Serializer.Serialize(Data[LoInjectionSide.LO_BELOW_RF]));
            bytes.AddRange(Serializer.Serialize(Data[LoInjectionSide.LO_ABOVE_RF]));
            return bytes.ToArray();
        }

        public void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version)
        {
            bool hasDate = Serializer.Deserialize<bool>(bytes, ref index);
            DateTime date = Serializer.Deserialize<DateTime>(bytes, ref index);
            // The date is always read to keep the index aligned, and it is dropped when the flag
            // says none was stored.
            CalDate = hasDate ? date : null;
            Temperature_C = Serializer.Deserialize<float>(bytes, ref index);
            IsFactoryCalibration = Serializer.Deserialize<bool>(bytes, ref index);
            // The version is passed on so that each table is read in the layout of the file it
            // comes from.
            Data[LoInjectionSide.LO_BELOW_RF] = Serializer.Deserialize<SerializableSortedList<double, RefCalConstants>>(bytes, ref index, version);
            Data[LoInjectionSide.LO_ABOVE_RF] = Serializer.Deserialize<SerializableSortedList<double, RefCalConstants>>(bytes, ref index, version);
            // ClearCache is called only after both tables are in place.
            ClearCache();
        }
    }
}
