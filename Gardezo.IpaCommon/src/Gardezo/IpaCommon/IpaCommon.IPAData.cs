using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.IpaCommon
{
    /// <summary>
    /// Snapshot of live instrument readings. The constructor fills every member so a fresh instance
    /// has no null sections, but JSON deserialization may still replace them with null.
    /// </summary>
    [Serializable]
    [Platform.Preserve(AllMembers = true)]
    public class IPAData
    {
        public IPAData()
        {
            // One TxData per TransmitterID value, so Tx[id] never throws KeyNotFoundException on a
            // freshly constructed instance.
            Tx = new Dictionary<TransmitterID, TxData>();
            // Enum.GetValues also returns any aliased values, and indexer assignment overwrites
            // them, so duplicates collapse into one entry.
            foreach (TransmitterID txId in Enum.GetValues(typeof(TransmitterID)))
            {
                Tx[txId] = new TxData();
            }
            
            Rx = new RxData();
            Battery = new BatteryData();
            RTF = new RTFData();
        }

        public string CCID { get; set; }
        public bool Locked { get; set; }
        public ModeID Mode { get; set; }
        public DateTime Clock { get; set; }
        public int PortConfigurationId { get; set; }
        public string BandName { get; set;}

        /// <summary>
        /// Keyed by TransmitterID. After deserialization, the keys are whatever the payload held,
        /// not necessarily every enum value.
        /// </summary>
        public Dictionary<TransmitterID, TxData> Tx { get; set; }
        public RxData Rx { get; set; }
        public BatteryData Battery { get; set; }
        public RTFData RTF { get; set; }

        public bool Testing { get; set; }
        public bool TestingEnabled { get; set; }
        public int TestTimer_ms { get; set; }
        /// <summary>
        /// Null when no interruption is reported.
        /// </summary>
        public Interruption? Interruption { get; set; }

        public bool RecordResultEnabled { get; set; }
        public bool RecordPlotEnabled { get; set; }
        public bool EnteringSleepSoon { get; set; }
        public bool ReportsLocked { get; set; }
        public bool SingleToneCw { get; set; }

        /// <summary>
        /// Per-transmitter live readings. Power_dBm is nullable, so a missing reading is distinct
        /// from 0 dBm.
        /// </summary>
        [Serializable]
        [Platform.Preserve(AllMembers = true)]
        public class TxData
        {
            public TxData()
            {
            }

            /// <summary>
            /// True if the transmitter is enabled.
            /// </summary>
            public bool Enabled { get; set; }

            /// <summary>
            /// True if the transmitter is On.
            /// </summary>
            public bool On { get; set; }

            /// <summary>
            /// The transmit power setpoint (in dBm).
            /// </summary>
            public double PowerSetpoint_dBm { get; set; }

            /// <summary>
            /// The actual transmit power (in dBm), or null if not available.
            /// </summary>
            public double? Power_dBm { get; set; }

            /// <summary>
            /// True if the transmit power meets the specified limits.
            /// </summary>
            public bool PowerOK { get; set; }

            /// <summary>
            /// The current transmit frequency (in kHz)
            /// </summary>
            public double Frequency_kHz { get; set; }

            /// <summary>
            /// The current sweep range (in kHz)
            /// </summary>
            public Gardezo.Platform.Range SweepRange_kHz { get; set; }

            /// <summary>
            /// The frequency to transmit when sweep range is 0 (in kHz)
            /// </summary>
            public double SweepFixedFrequency_kHz { get; set; }

            /// <summary>
            /// The temperature in C of the isolator
            /// </summary>
            public double IsolatorTemp_C { get; set; }

            /// <summary>
            /// The temperature in C of the HPA
            /// </summary>
            public double HPATemp_C { get; set; }

        }

        /// <summary>
        /// Receiver readings. Both power fields are nullable, so an absent measurement can be told
        /// apart from a real value.
        /// </summary>
        [Serializable]
        [Platform.Preserve(AllMembers = true)]
        public class RxData
        {
            public RxData()
            {
            }

            /// <summary>
            /// Receive frequency (in kHz)
            /// </summary>
            public double Frequency_kHz { get; set; }

            /// <summary>
            /// Measured receive power (in dBm)
            /// </summary>
            public double? Power_dBm { get; set; }

            /// <summary>
            /// Highest receive power (in dBm) in a current sweep
            /// </summary>
            public double? PeakPower_dBm { get; set; }

            /// <summary>
            /// Product selected for current test
            /// </summary>
            public int Product { get; set; }
        }

        /// <summary>
        /// The battery states for an IPA, return for a call to BatteryGetStateCmd
        /// </summary>
        [Serializable]
        [Platform.Preserve(AllMembers = true)]
        public class BatteryData
        {
            public BatteryData()
            {
            }

            /// <summary>
            /// Battery voltage in V, rounded to 2 decimal points.
            /// </summary>
            public double Voltage { get; set; }

            /// <summary>
            /// The battery level in percentage, as an integer ranging from 0 to 100.
            /// </summary>
            public int Percentage { get; set; }

            /// <summary>
            /// This field is reserved for future use.
            /// </summary>
            public bool Charging { get; set; }

            /// <summary>
            /// Temperature of the battery in Celsiuss.
            /// </summary>
            public double Temperature_C { get; set; }
        }

        /// <summary>
        /// The data for an RTF, combination of the state, config, and range from the RTF.
        /// </summary>
        [Serializable]
        [Platform.Preserve(AllMembers = true)]
        public class RTFData
        {
            /// <summary>
            /// The parameterless constructor leaves CalibrationKeys null and the strings null, so
            /// readers must null-check them.
            /// </summary>
            public RTFData()
            {
            }

            /// <summary>
            /// The model of the RTF.
            /// </summary>
            public string Model { get; set; }

            /// <summary>
            /// The serial number of the RTF.
            /// </summary>
            public string SerialNumber { get; set; }

            /// <summary>
            /// The firmware version of the RTF.
            /// </summary>
            public string FWVersion { get; set; }

            /// <summary>
            /// The date the RTF was calibrated.
            /// </summary>
            public DateTime CalibrationDate { get; set; }

            /// <summary>
            /// The date the RTF calibration is due.
            /// </summary>
            public DateTime CalibrationDueDate { get; set; }

            /// <summary>
            /// The current state of the RTF.
            /// </summary>
            public DTPState State { get; set; }

            /// <summary>
            /// The frequency bands cal data available for the RTF
            /// </summary>
            public List<int> CalibrationKeys { get; set; }

            /// <summary>
            /// If the RTF has an active calibration
            /// </summary>
            public bool Calibrated { get; set; }

            /// <summary>
            /// If updating the RTF calibration is enabled
            /// </summary>
            public bool CalibrationEnabled { get; set; }

            /// <summary>
            /// The current progress of an operation within the RTF.
            /// </summary>
            public double Progress { get; set; }

            /// <summary>
            /// The current range from the RTF to an open in m.
            /// </summary>
            public double Range_m { get; set; }

            /// <summary>
            /// The velocity factor of the media the RTF is testing.
            /// </summary>
            public double VelocityFactor { get; set; }
        }
    }
}
