/*
 * Holds an IVA unit's factory calibration, made of one receiver calibration per IvaCal kind plus
 * reflectometer data, and converts it to and from bytes for the base CaaFactoryCalibration. The
 * constructor seeds three receiver kinds with default temperature coefficients.
 * SetReceiverCalibration and the ReflectometerData setter replace parts and raise
 * FireCalibrationUpdated. Deserialize reads dates, an event id, a count-prefixed list of
 * kind/receiver pairs and the reflectometer block, skipping fields the file version lacks, and
 * Serialize writes the same order in the newest layout. IvaReceiverData stores calibration points
 * per LO injection side and reads or writes its own fields, also keyed on that version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.Platform;
using Gardezo.Platform.Collections;

namespace Gardezo.CaaCore.Iva.Calibration
{
    public class IvaFactoryCalibration : CaaFactoryCalibration
    {
        #region -- Data --
        /// <summary>
        /// File layout versions; the factory and receiver deserializers compare against them to
        /// decide which fields are present in older data.
        /// </summary>
        internal const int VERSION_1 = 1;
        internal const int VERSION_2 = 2;
        internal const int VERSION_3 = 3;
        internal const int VERSION_4 = 4;
        internal const int VERSION_5 = 5;
        internal const int VERSION_6 = 6;
        /// <summary>
        /// Default temperature coefficients per receiver kind, used by the constructor and to fill
        /// in data read from files older than VERSION_4, which carry no coefficients.
        /// </summary>
        internal const double RECEIVE_LOW_POWER_DEFAULT_TEMPERATURE_COEFFICIENT = 50;
        internal const double RECEIVE_HIGH_POWER_DEFAULT_TEMPERATURE_COEFFICIENT = 65;
        internal const double RETURN_LOSS_DEFAULT_TEMPERATURE_COEFFICIENT = -70;
        internal const double FORWARD_POWER_DEFAULT_TEMPERATURE_COEFFICIENT = 60.5;

        /// <summary>
        /// SetReceiverCalibration accepts only keys already present here; Deserialize clears and
        /// rebuilds the map from the file, so after loading the allowed keys are whatever the file
        /// listed.
        /// </summary>
        private Dictionary<IvaCal, CaaReceiverData> m_receiverData;
        private IvaReflectometerData m_reflectometerData;
        #endregion

        #region -- Constructors --
        public IvaFactoryCalibration()
        {
            m_receiverData = new Dictionary<IvaCal, CaaReceiverData>()
            {
                [IvaCal.ReceiveLowPower] = new IvaReceiverData(RECEIVE_LOW_POWER_DEFAULT_TEMPERATURE_COEFFICIENT),
                [IvaCal.ReceiveHighPower] = new IvaReceiverData(RECEIVE_HIGH_POWER_DEFAULT_TEMPERATURE_COEFFICIENT),
                [IvaCal.ReturnLoss] = new IvaReceiverData(RETURN_LOSS_DEFAULT_TEMPERATURE_COEFFICIENT)
            };

            m_reflectometerData = new IvaReflectometerData();
        }
        #endregion

        #region -- Properties --
        /// <summary>
        /// Fixed identifier for this calibration's file format, returned to the base class.
        /// </summary>
        protected override uint FileId { get { return 0x20141204; } }
        /// <summary>
        /// Data older than VERSION_2 is not supported, and Serialize writes every field that
        /// VERSION_6 reads.
        /// </summary>
        protected override int MinimumSupportedVersion { get { return VERSION_2; } }
        protected override int LatestVersion { get { return VERSION_6; } }
        public IReadOnlyDictionary<IvaCal, CaaReceiverData> ReceiverData
        {
            get { return m_receiverData; }
        }
        public IvaReflectometerData ReflectometerData
        {
            get { return m_reflectometerData; }
            // Assigning raises the update event, while Deserialize sets the field directly and
            // raises none.
            set { m_reflectometerData = value; FireCalibrationUpdated(); }
        }
        /// <summary>
        /// Valid only when every receiver entry and the reflectometer data are valid; an empty
        /// receiver map passes its part of the check.
        /// </summary>
        public override bool IsValid { get { return ReceiverData.All(x => x.Value.IsValid) && ReflectometerData.IsValid; } }
        #endregion

        #region -- Operations --
        /// <summary>
        /// Replaces an existing kind only, such as ReturnLoss after construction; an unknown kind
        /// throws ArgumentException and leaves the map unchanged.
        /// </summary>
        public void SetReceiverCalibration(IvaCal ivaCal, CaaReceiverData data)
        {
            if (!m_receiverData.ContainsKey(ivaCal))
            {
                throw new ArgumentException($"Unsupported receiver calibration: {ivaCal}.", nameof(ivaCal));
            }

            m_receiverData[ivaCal] = data;
            FireCalibrationUpdated();
        }
        #endregion

        #region -- Helpers --
        protected override void Deserialize(byte[] bytes, ref int index, int version)
        {
            DueDate = Serializer.Deserialize<DateTime>(bytes, ref index);
            CalDate = Serializer.Deserialize<DateTime>(bytes, ref index);
            // The calibration event id exists only from VERSION_6 on; older data leaves
            // CalibrationEventId as it was.
            if (version >= VERSION_6)
            {
                CalibrationEventId = Serializer.Deserialize<int>(bytes, ref index);
            }
            // Clearing first drops the constructor's default entries, so kinds not in the file are
            // absent afterwards; a kind listed twice keeps its last value.
            m_receiverData.Clear();
            var numData = Serializer.Deserialize<int>(bytes, ref index);
            for (int i = 0; i < numData; ++i)
            {
                var ivaCal = (IvaCal)Serializer.Deserialize<int>(bytes, ref index);
                m_receiverData[ivaCal] = Serializer.Deserialize<IvaReceiverData>(bytes, ref index, version);

                // Receiver blocks before VERSION_4 hold no temperature coefficients, so a single
                // coefficient at key 0.0 is installed: 50 for ReceiveLowPower, 65 for
                // ReceiveHighPower, -70 for ReturnLoss and 0 for any other kind.
                if (version < VERSION_4)
                {
                    m_receiverData[ivaCal].TemperatureCoefficients.Clear();

                    var coefficient = ivaCal == IvaCal.ReceiveLowPower ? RECEIVE_LOW_POWER_DEFAULT_TEMPERATURE_COEFFICIENT :
                                      ivaCal == IvaCal.ReceiveHighPower ? RECEIVE_HIGH_POWER_DEFAULT_TEMPERATURE_COEFFICIENT :
                                      ivaCal == IvaCal.ReturnLoss ? RETURN_LOSS_DEFAULT_TEMPERATURE_COEFFICIENT : 0;

                    m_receiverData[ivaCal].TemperatureCoefficients.Add(0.0, coefficient);
                }
            }

            m_reflectometerData = Serializer.Deserialize<IvaReflectometerData>(bytes, ref index, version);
        }

        /// <summary>
        /// Writes fields in the order Deserialize reads them for the newest version, always
        /// including the event id and putting the receiver count before the kind/data pairs.
        /// </summary>
        protected override byte[] Serialize()
        {
            var data = new List<byte>();
            data.AddRange(Serializer.Serialize(DueDate));
            data.AddRange(Serializer.Serialize(CalDate));
            data.AddRange(Serializer.Serialize(CalibrationEventId));
            data.AddRange(Serializer.Serialize(m_receiverData.Count));
            foreach (var cd in m_receiverData)
            {
                data.AddRange(Serializer.Serialize((int)cd.Key));
                data.AddRange(Serializer.Serialize(cd.Value));
            }

            data.AddRange(Serializer.Serialize(m_reflectometerData));

            return data.ToArray();
        }
        #endregion
    }

    /// <summary>
    /// Receiver calibration for an IVA: calibration points per LO injection side, each a sorted
    /// list from a double key to a list of CalPoint, plus the date, temperature and temperature
    /// coefficients.
    /// </summary>
    [Serializable, Preserve(AllMembers = true)]
    public class IvaReceiverData : CaaReceiverData
    {
        #region -- Constructors --
        /// <summary>
        /// Both injection sides start with an empty list so that Serialize can read Data[Low] and
        /// Data[High] without a missing-key error.
        /// </summary>
        public IvaReceiverData(double temperatureCoefficient) : base(temperatureCoefficient)
        {
            Data = new Dictionary<LoInjectionSide, SerializableSortedList<double, SerializableList<CalPoint>>>()
            {
                [LoInjectionSide.Low] = new SerializableSortedList<double, SerializableList<CalPoint>>(),
                [LoInjectionSide.High] = new SerializableSortedList<double, SerializableList<CalPoint>>()
            };
        }

        /// <summary>
        /// The parameterless form uses a temperature coefficient of 0.
        /// </summary>
        public IvaReceiverData() : this(0) { }
        #endregion

        #region -- Operations --
        public override byte[] Serialize(Queue<Serializer.Precision> precision)
        {
            var data = new List<byte>();
            data.AddRange(Serializer.Serialize(CalibrationDate));
            // Temperature is written with Round1 precision and calibration points with Round10,
            // matching what Deserialize reads.
            data.AddRange(Serializer.Serialize(CalibrationTemperature_C, Serializer.Precision.Round1));
            data.AddRange(Serializer.Serialize(TemperatureCoefficients, new Queue<Serializer.Precision>(m_temperatureCoefficientPrecisions)));
            // Coefficients are written a second time to fill the slot that Deserialize reads and
            // discards as the old phase coefficients, which keeps later fields aligned.
            data.AddRange(Serializer.Serialize(TemperatureCoefficients, new Queue<Serializer.Precision>(m_temperatureCoefficientPrecisions)));
            data.AddRange(Serializer.Serialize(Data[LoInjectionSide.Low], Serializer.Precision.Round10));
            data.AddRange(Serializer.Serialize(Data[LoInjectionSide.High], Serializer.Precision.Round10));
            return data.ToArray();
        }

        public override void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precision, int version)
        {
            CalibrationDate = Serializer.Deserialize<DateTime>(bytes, ref index);
            // Temperature is present from VERSION_3 and coefficients from VERSION_4; for older
            // data these properties keep the values they had before the call.
            if (version >= IvaFactoryCalibration.VERSION_3)
            {
                CalibrationTemperature_C = Serializer.Deserialize<double>(bytes, ref index, Serializer.Precision.Round1);
            }

            if (version >= IvaFactoryCalibration.VERSION_4)
            {
                TemperatureCoefficients = Serializer.Deserialize<SerializableSortedList<double, double>>(bytes, ref index, new Queue<Serializer.Precision>(m_temperatureCoefficientPrecisions));

                // Deserialize phase temperature coefficients that are no longer used
                Serializer.Deserialize<SerializableSortedList<double, double>>(bytes, ref index, new Queue<Serializer.Precision>(m_temperatureCoefficientPrecisions));
            }

            // Both sides are replaced outright by what the stream holds, Low first and then High.
            Data[LoInjectionSide.Low] = Serializer.Deserialize<SerializableSortedList<double, SerializableList<CalPoint>>>(bytes, ref index, Serializer.Precision.Round10);
            Data[LoInjectionSide.High] = Serializer.Deserialize<SerializableSortedList<double, SerializableList<CalPoint>>>(bytes, ref index, Serializer.Precision.Round10);
        }
        #endregion
    }
}
