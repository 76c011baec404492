/*
 * Carries one sweep measurement as a CoreEvent: alarm flags, receive frequency and power,
 * per-transmitter readings keyed by TransmitterID, and per-synthesizer frequencies keyed by
 * SynthId. The dictionaries start empty and the class never fills them itself. ToString reports
 * only the alarm flags, receive frequency, cache number and point time.
 */
using System.Collections.Generic;
using Gardezo.Platform.Pim;

namespace Gardezo.IqaCore.Sweeping
{
    public class SweepInfo : CoreEvent
    {
        public SweepAlarmId AlarmFlags;
        public double RxFrequency_kHz;
        public Dictionary<TransmitterID, double> TxPower_dBm = new Dictionary<TransmitterID, double>();
        public Dictionary<TransmitterID, bool> TxPowerOK = new Dictionary<TransmitterID, bool>();
        public double RxPower_dBm;
        public byte CacheNumber;
        public uint PointTime_ms;
        public double RxRawPower;
        public Dictionary<TransmitterID, ushort> TxRawPower_mV = new Dictionary<TransmitterID, ushort>();
        public Dictionary<TransmitterID, TxState> TxState = new Dictionary<TransmitterID, TxState>();
        public Dictionary<TransmitterID, ushort> TxAttenuator_mV = new Dictionary<TransmitterID, ushort>();
        public ushort RxAttenuator_dB;
        public Dictionary<SynthId, double> Frequency_kHz = new Dictionary<SynthId, double>();
        public int SampleCount;

        public override string ToString()
        {
            return $"SweepInfo(AlarmFlags:{AlarmFlags}, RxFrequency_kHz:{RxFrequency_kHz}, CacheNumber:{CacheNumber}, PointTime_ms:{PointTime_ms}";
        }
    }
}
