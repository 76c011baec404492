/*
 * Converts a firmware debug record into caller-facing units. Enum fields go through their
 * FromIwaProtoman conversions, frequencies are rescaled from Hz to kHz, and the attenuation is
 * divided by four.
 */
using System;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.IwaProtoMan;
using InstrumentState = Gardezo.CaaCommon.InstrumentState;

namespace Gardezo.CaaCore.Iwa
{
    public class IwaDebugData
    {
        public InstrumentState InstrumentState;
        public AdcMode AdcMode;
        public AdcParams AdcParams;
        public LoInjectionSide RxLoInjectionSide;
        public double RxFrequency_kHz;
        public double TxFrequency_kHz;
        public double TxAttenuation_dB;
        public UInt32 SyncTime;

        internal IwaDebugData(DebugData info)
        {
            InstrumentState = info.InstrumentState.FromIwaProtoman();
            AdcMode = info.AdcMode.FromIwaProtoman();
            AdcParams = info.AdcParams.FromIwaProtoman();
            RxLoInjectionSide = (LoInjectionSide)info.RxLoInjectionSide;
            // Dividing by 1000.0 keeps fractional kHz, so 2,450,500 Hz becomes 2450.5 kHz.
            RxFrequency_kHz = info.RxFrequency_Hz / 1000.0;
            TxFrequency_kHz = info.TxFrequency_Hz / 1000.0;
            // The raw attenuation is divided by four, so a raw value of 10 becomes 2.5 dB.
            TxAttenuation_dB = info.TxAttenuation / 4.0;
            SyncTime = info.SyncTime;

        }
    }
}
