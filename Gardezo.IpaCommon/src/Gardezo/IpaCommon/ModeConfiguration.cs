/*
 * Holds the parameters for one measurement mode. Per-transmitter frequency, sweep range, power
 * setpoint and enable flag are kept in dictionaries keyed by TransmitterID, and nullable members
 * let a value stay unset. Units are carried in the member names, such as kHz, m and dBm.
 */
using System;
using System.Collections.Generic;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Pim;
using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
    [Preserve(AllMembers = true)]
    public class ModeConfiguration
    {
        public ModeId Mode { get; set; }
        public int? Product { get; set; }
        public string BandName { get; set; }
        public int PortConfigurationId { get; set; }
        public double? RxSweepStep_kHz { get; set; }
        public double? RtfRange_m { get; set; }
        public double? RtfVelocityFactor { get; set; }
        public Dictionary<TransmitterID,double> TxFrequency_kHz { get; set; }
        public Dictionary<TransmitterID,Range> TxSweepRange_kHz { get; set; }
        public Dictionary<TransmitterID,double> TxPowerSetpoint_dBm { get; set; }
        public Dictionary<TransmitterID, bool> TxEnabled { get; set; }
        public TransmitterID? TxSweepId { get; set; }
        public bool UseFastRtfZeroing { get; set; }
        public bool SingleToneCw { get; set; }

        /// <summary>
        /// Renders the whole object as JSON through Json.NET with default settings, so the text
        /// lists every property, including the null ones.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
