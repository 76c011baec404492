/*
 * Holds a serializable diagnostic snapshot: the IPA state, raw per-transmitter Tx readings, Rx raw
 * power and monitor port mode, plus control and power flags. The constructor fills Tx with one
 * TxData for each TransmitterID, so any transmitter can be indexed without a missing-key check.
 * MonitorDataRaw is not created and stays null until assigned.
 */
using Gardezo.Platform.Pim;
using System;
using System.Collections.Generic;

namespace Gardezo.IpaCommon
{
    [Serializable]
    public class DiagnosticData
    {
        public DiagnosticData()
        {
            Ipa = new IpaData();
            Tx = new Dictionary<TransmitterID, TxData>();
            // Enum.GetValues covers every member of the enum, so a new TransmitterID member gets
            // an entry with no change here.
            foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
                Tx[id] = new TxData();
            Rx = new RxData();
        }

        public IpaData Ipa { get; set; }
        public Dictionary<TransmitterID, TxData> Tx { get; set; }
        public RxData Rx { get; set; }
        public MonitorData MonitorDataRaw { get; set; }
        public ControlMode ControlMode { get; set; }
        public bool PowerControlEnabled { get; set; }
        public IxaInstrumentState IxaInstrumentState { get; set; }
        public bool Dc12vOn { get; set; }

        [Serializable]
        public class TxData
        {
            public TxData()
            {
            }

            public double Attenuator_dB { get; set; }
            public double RawPowerSetpoint { get; set; }
            public double RawPower { get; set; }
            public double RawReversePower { get; set; }
            public double? ReturnLoss_dB { get; set; }
            public TxPowerLevel SynthPowerLevel { get ; set; }
            public TxPowerLevelValues SynthPower { get; set; }
            public bool SynthAttenSwitchedIn { get; set; }
        }

        [Serializable]
        public class RxData
        {
            public RxData()
            {
            }
            public double RawPower { get; set; }
            public MonitorPortMode MonitorPortMode { get; set; }
        }
    }
}
