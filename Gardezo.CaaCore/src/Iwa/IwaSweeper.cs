using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.Platform;
using System.Collections.Generic;
using System.Threading.Tasks;
using Range = Gardezo.Platform.Range;

namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// Implementation of a sweeper for the iWA.
    /// </summary>
    public class IwaSweeper : CaaSweeper
    {
        private Iwa m_iwa;

        /// <summary>
        /// Initialize a new IwaSweeper.
        /// </summary>
        /// <param name="iwa">Handle to an Iwa</param>
        public IwaSweeper(Iwa iwa) : base(iwa)
        {
            m_iwa = iwa;
        }

        /// <summary>
        /// Choice for whether LO1, LO2, or both LOs are in synth mode.
        /// </summary>
        public override Dictionary<SynthType, SynthOperation> SynthOperations { get; set; }

        /// <summary>
        /// Sweep range(s).
        /// </summary>
        public override List<Range> SweepRanges_kHz { get; set; }

        /// <summary>
        /// Number of sweeps to perform.
        /// </summary>
        public override uint NumberSweeps { get; set; }

        /// <summary>
        /// Indicates the enablement of RX switching.
        /// </summary>
        public override bool RxSwitchingEnabled { get; set; }

        /// <summary>
        /// RX high threshold.
        /// </summary>
        public override double RxHighThreshold_dBm { get; set; }

        /// <summary>
        /// RX low threshold.
        /// </summary>
        public override double RxLowThreshold_dBm { get; set; }

        /// <summary>
        /// Not supported on iWA.
        /// </summary>
        /// <param name="startOffset_ms">Not Used</param>
        /// <param name="pointDelay_ms">Not Used</param>
        /// <returns>Never returns</returns>
        /// <exception cref="System.NotSupportedException">Is always thrown</exception>
        public override Task<uint> SetupTransometerTxAsync(ushort startOffset_ms, byte pointDelay_ms)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Not supported on iWA.
        /// </summary>
        /// <param name="start_ticks">Not Used</param>
        /// <param name="startOffset_ms">Not Used</param>
        /// <param name="pointDelay_ms">Not Used</param>
        /// <param name="ifFilterOffset_kHz">Not Used</param>
        /// <returns>Never returns</returns>
        /// <exception cref="System.NotSupportedException">Is always thrown.</exception>
        public override Task SetupTransometerRxAsync(uint start_ticks, ushort startOffset_ms, byte pointDelay_ms, float ifFilterOffset_kHz)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Configures an Iwa sweep. The current sweeper configuration will be programmed into the iWA.
        /// </summary>
        /// <param name="state">InstrumentState, defines the current state of the iwa</param>
        /// <param name="injectionSide">LO injection side, high or low</param>
        /// <param name="altFreq_kHz">Conditional frequency</param>
        /// <returns>Awaitable Task</returns>
        public override async Task ConfigureSweepAsync(InstrumentState state, LoInjectionSide injectionSide, double altFreq_kHz)
        {
            // The sweep is programmed before RX switching is set up, and it uses the current
            // property values, which must be assigned first.
            await m_iwa.SetupSweepAsync(state, SynthOperations, SweepRanges_kHz, NumberSweeps, injectionSide, altFreq_kHz, SimpleData);

            // Start frequencies are held in kHz here and converted back to MHz in the call below,
            // so 550000 kHz is sent as 550.
            double rxHighStartFreq_kHz = 550 * 1000; // 550 MHz currently fixed as constant
            double rxLowStartFreq_kHz = 550 * 1000; // 550 MHz currently fixed as constant

            double rxHighThresholdStart_Raw = 10000; // always start receiver at high threshold
            double rxLowThresholdStart_Raw = 62000; // always start receiver at low threshold
            // With zero slopes the thresholds stay constant across the band.
            double rxHighSlope = 0, rxLowSlope = 0; // Hard-coded adjustment per MHz into lower band

            // Both thresholds are sent as raw 16-bit device values, not dBm. The
            // RxHighThreshold_dBm and RxLowThreshold_dBm properties are not passed.
            await m_iwa.SetupRxSwitchingAsync(RxSwitchingEnabled, (ushort)(rxHighStartFreq_kHz / 1000), (ushort)rxHighThresholdStart_Raw, (float)rxHighSlope, (ushort)(rxLowStartFreq_kHz / 1000), (ushort)rxLowThresholdStart_Raw, (float)rxLowSlope);
        }
    }
}
