/*
 * Holds one instrument's poll state as plain settable properties grouped into nested transmitter,
 * receiver and RTF objects. The constructor fills only Tx, Rx and Rtf, so every other collection
 * and reference property starts null until a caller assigns it. The nested enums are written to
 * JSON by name through System.Text.Json converters.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace Gardezo.BpimCommon
{
    /// <summary>
    /// Snapshot of one instrument's state returned on each poll.
    /// </summary>
    public class PollData
    {
        public PollData()
        {
            // Tx has a public setter, so a caller can swap in a dictionary without the per-id
            // entries built below.
            Tx = new Dictionary<TransmitterID, PollTxData>();
            // One entry per TransmitterID value so lookups by any id never miss; Measurements and
            // the list properties stay null.
            foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
            {
                Tx[id] = new PollTxData();
            }
            // Rx and Rtf start as empty objects so nested property access does not hit null, but
            // their Range and list properties are still null.
            Rx = new PollRxData();
            Rtf = new PollRtfData();
        }
        /// <summary>
        /// Matches the key used in GroupPollData.InstrumentPollData.
        /// </summary>
        public int InstrumentId { get; set; }

        /// <summary>
        /// Left null by the constructor, unlike Tx, so readers must check for null before looking
        /// up a mode.
        /// </summary>
        public Dictionary<ModeId, MeasurementData> Measurements { get; set; }

        public List<Product> Products { get; set; }
        public Dictionary<string, FrontPort> RxPorts { get; set; }
        public Dictionary<string, FrontPort> TxPorts { get; set; }
        /// <summary>
        /// Losses are keyed by FrontPort, one dB value per port, and the dictionary stays null
        /// until assigned.
        /// </summary>
        public Dictionary<FrontPort, double> TestPortCableLosses_dB { get; set; }

        public bool TransceiverIsOpen { get; set; }
        public string Master { get; set; }
        public bool Locked { get; set; }
        public bool Paused { get; set; }
        public bool InterlockDoorOpen { get; set; }

        public bool LowNoiseSpectrumMode { get; set; }
        public bool PeakHold { get; set; }
        public bool TxPowersLinked { get; set; }

        public TriggerMode TriggerMode { get; set; }
        public int SingleTriggerTestTime_s { get; set; }

        public ModeId Mode { get; set; }
        public Use Use { get; set; }
        public bool Configured { get; set; }
        public double TxSweepStep_kHz { get; set; }

        public Dictionary<TransmitterID, PollTxData> Tx { get; set; }
        public PollRxData Rx { get; set; }
        public PollRtfData Rtf { get; set; }

        public bool Testing { get; set; }
        /// <summary>
        /// Nullable so that "no step" is told apart from step index 0.
        /// </summary>
        public int? TestStepIndex { get; set; }
        public int? StepId { get; set; }
        /// <summary>
        /// Keyed by an int and holding StepResult from the Production namespace, written out in
        /// full. It starts null.
        /// </summary>
        public Dictionary<int, Gardezo.BpimCommon.Production.StepResult> Results { get; set; }
        public class PollTxData
        {
            public PollTxData()
            {
            }

            /// <summary>
            /// Defaults to Off, the enum's zero value, on a new PollTxData.
            /// </summary>
            public PollTxState State { get; set; }
            public bool Enabled { get; set; }
            public bool On { get; set; }
            public double PowerSetpoint_dBm { get; set; }
            /// <summary>
            /// Nullable, unlike the setpoint, so a missing power reading can be told apart from 0
            /// dBm.
            /// </summary>
            public double? Power_dBm { get; set; }
            public bool PowerOk { get; set; }
            public double FrequencySetPoint_kHz { get; set; }
            public double Frequency_kHz { get; set; }
            public Range SweepRange_kHz { get; set; }
            public double Temperature_degC { get; set; }
        }

        public class PollRxData
        {
            public PollRxData()
            {
            }

            public double SweepStep_kHz { get; set; }
            public Range SweepRange_kHz { get; set; }
        }

        public class PollRtfData
        {
            public PollRtfData()
            {
            }

            /// <summary>
            /// Defaults to Disconnected, the enum's zero value, on a new PollRtfData.
            /// </summary>
            public PollRangerState Status { get; set; }
            public RtfSweepState SweepState { get; set; }
            public bool Calibrated { get; set; }
            public double VelocityFactor  {  get; set; }
            public double MaxDistance_m { get; set; }
            public double Temperature_degC { get; set; }
            public double SweepProgress { get; set; }
            public List<Product> Products { get; set; }
            public double FixedToneFreq_kHz { get; set; }
            public Range SweptFreqRange_kHz { get; set; }
            public Range Tx1FrequencyRange_kHz { get; set; }
            public Range Tx2FrequencyRange_kHz { get; set; }
            public bool PerformReturnLossSweep { get; set; }
            public Range RlSweepRange_kHz { get; set; }
        }

        /// <summary>
        /// Serialised as the enum name rather than its number, so renaming a member changes the
        /// JSON.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter<PollTxState>))]
        public enum PollTxState
        {
            /// <summary>
            /// Off is listed first, so it is value 0 and the default for any unset PollTxState.
            /// </summary>
            Off,
            Biasing,
            Biased,
            RFOn
        }
        [JsonConverter(typeof(JsonStringEnumConverter<PollRangerState>))]
        public enum PollRangerState
        {
            /// <summary>
            /// Disconnected is listed first, so it is value 0 and the default for an unset
            /// PollRangerState.
            /// </summary>
            Disconnected,
            PowerDisconnected,
            PowerFail,
            PowerOn,
            Disabled
        }
    }
}
