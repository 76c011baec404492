/*
 * Carries one sweep point's results as a CoreEvent. It holds alarm flags, receive frequency and
 * power, and per-transmitter power, raw readings, states and attenuator settings keyed by
 * TransmitterID, plus synthesizer frequencies keyed by SynthID. Unlike the ulong alarm sets,
 * SweepAlarmID is int-based.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore.Sweeping
{
    [Flags]
    public enum SweepAlarmID
    {
        None = 0,
        RxPowerNotCalibrated = 1,
        RxAttenuatorChanging = 2,
        RxPowerResampling = 4,
        TxPowerNotCalibrated = 8,
        TxPowerOutOfRange = 16,
    }

    public class SweepInfo : CoreEvent
    {
        public SweepAlarmID AlarmFlags;
        public double RxFrequency_kHz;
        public double RxPower_dBm;
        /// <summary>
        /// Each dictionary starts empty, so callers can add entries without null checks. Only the
        /// transmitters actually filled in have keys.
        /// </summary>
        public Dictionary<TransmitterID, double> TxPower_dBm = new Dictionary<TransmitterID, double>();

        public Dictionary<TransmitterID, bool> TxPowerOK = new Dictionary<TransmitterID, bool>();
        public byte CacheNumber;        
        public uint PointTime_ms;
        public double RxRawPower;
        public Dictionary<TransmitterID, ushort> TxRawPower_mV = new Dictionary<TransmitterID, ushort>();
        public Dictionary<TransmitterID, TxState> TxState = new Dictionary<TransmitterID, TxState>();

        public ushort RxAttenuator_dB;
        public Dictionary<TransmitterID, ushort> TxAttenuator_mV = new Dictionary<TransmitterID, ushort>();
        public Dictionary<SynthID, double> Frequency_kHz = new Dictionary<SynthID, double>();
        public int SampleCount;

        /// <summary>
        /// Formats only AlarmFlags, RxFrequency_kHz, CacheNumber and PointTime_ms; power, state and
        /// dictionary fields are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("SweepInfo(AlarmFlags:{0}, RxFrequency_kHz:{1}, CacheNumber:{2}, PointTime_ms:{3}",
                AlarmFlags, RxFrequency_kHz, CacheNumber, PointTime_ms);
        }
    }
}
