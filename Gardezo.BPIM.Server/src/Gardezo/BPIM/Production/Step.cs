/*
 * Defines two shapes of a step's settings: StepConfiguration, whose value properties are all
 * nullable so a missing setting stays distinct from zero or false, and Step, which holds plain
 * values plus an Id, an IsValid flag and a ModeConfiguration. Nothing here converts one into the
 * other.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM.Production
{
    public class StepConfiguration
    {
        public Nullable<ModeID> Mode { get; set; }

        public string Description { get; set; }

        #region PIM parameters

        /// <summary>
        /// Null here means no threshold was given, which a plain Double could not express because
        /// its default is 0.
        /// </summary>
        public Nullable<Double> PIMThreshold_dBm { get; set; }

        public Nullable<Boolean> TxPowersLinked { get; set; }

        public Product Product { get; set; }

        public Dictionary<String, FrontPort> TxPorts { get; set; }

        public Dictionary<String, FrontPort> RxPorts { get; set; }

        /// <summary>
        /// Keyed by FrontPort, so each port can hold at most one loss value; adding a duplicate key
        /// through Add throws.
        /// </summary>
        public Dictionary<FrontPort, Double> TestPortCableLosses_dB { get; set; }

        public Nullable<Double> Tx1Freq_kHz { get; set; }

        public Nullable<Double> Tx2Freq_kHz { get; set; }

        public Nullable<Double> Tx1Power_dBm { get; set; }

        public Nullable<Double> Tx2Power_dBm { get; set; }

        public Nullable<Double> SweepStep_kHz { get; set; }

        public Range Tx1SweepRange_kHz { get; set; }

        public Range Tx2SweepRange_kHz { get; set; }

        public Nullable<Boolean> ManualMode { get; set; }

        public Nullable<Int32> TestDuration_ms { get; set; }

        public Nullable<Int32> SweepCount { get; set; }

        public Nullable<Boolean> CreatePlot { get; set; }

        public Nullable<Boolean> ShowPrompt { get; set; }

        public String PromptMessage { get; set; }

        public Nullable<Boolean> StopTestOnFail { get; set; }

        #endregion


        /// <summary>
        /// Serialises every public property with Json.NET's default settings, so unset nullable
        /// properties appear as null instead of being left out.
        /// </summary>
        public override String ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Unlike StepConfiguration, unset value properties here take their type defaults: Mode holds
    /// its enum's first member, numbers are 0 and flags are false.
    /// </summary>
    public class Step
    {
        #region Fields / Properties

        public Boolean IsValid { get; set; }

        public Int32 Id { get; set; }

        public ModeID Mode { get; set; }

        public String Description { get; set; }

        public Double PIMThreshold_dBm { get; set; }

        public Boolean TxPowersLinked { get; set; }

        public ModeConfiguration Configuration { get; set; }

        public Boolean ManualMode { get; set; }

        public Int32 TestDuration_ms { get; set; }

        public Int32 SweepCount { get; set; }

        public Boolean CreatePlot { get; set; }


        public Boolean ShowPrompt { get; set; }

        public String PromptMessage { get; set; }

        public Boolean StopTestOnFail { get; set; }

        #endregion

        #region Constructors



        #endregion
    }
}
