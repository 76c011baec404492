using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using System;
using System.Threading.Tasks;

namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// Implementation of the synth interface for the iWA.
    /// </summary>
    public class IwaSynth : CaaSynth
    {
        private readonly Iwa m_iwa;
        private readonly SynthType m_type;
        private SynthInfo m_info;

        /// <summary>Minimum voltage controlled oscillator frequency of the ADF4356 (kHz).</summary>
        private const int ADF4356_MIN_VCO_kHZ = 3400 * 1000;

        /// <summary>
        /// Initialize a new instance of an IwaSynth.
        /// </summary>
        /// <param name="iwa">iWA instance</param>
        /// <param name="type">Local Oscillator type of synth</param>
        public IwaSynth(Iwa iwa, SynthType type)
        {
            m_iwa = iwa;
            m_type = type;
        }

        /// <summary>
        /// Gets synth info
        /// </summary>
        /// <returns>SynthInfo</returns>
        private async Task<SynthInfo> GetInfoAsync()
        {
            // Info is polled once and then cached. The getters below return cached values until
            // PollInfoAsync runs again, and setters do not refresh the cache.
            if (m_info == null)
            {
                await PollInfoAsync();
            }
            return m_info;
        }

        /// <summary>
        /// Poll the synth for all available synth information available.
        /// </summary>
        /// <returns>Awaitable Task</returns>
        public override async Task PollInfoAsync()
        {
            m_info = new SynthInfo(await m_iwa.Client.SynthPollAsync(m_type.ToIwaProtoman()));
        }
        /// <summary>
        /// Get the frequency of the Synth. 
        /// </summary>
        /// <returns>Frequency kHz</returns>
        public override async Task<double> GetFrequencyAsync_kHz()
        {
            return (await GetInfoAsync()).Frequency_Hz / 1000.0;
        }

        /// <summary>
        /// Set the frequency of the Synth. May be unable to configure directly in the requested amount if ADF4356 minimum VCO frequency is exceeded.
        /// </summary>
        /// <param name="frequency_kHz">Requested new frequency of the synth in kHz</param>
        /// <returns>Awaitable Task</returns>
        public override Task SetFrequencyAsync_kHz(double frequency_kHz)
        {
            // Rounds to whole Hz before sending, as in the receiver.
            return m_iwa.Client.SetSynthFrequencyAsync(m_type.ToIwaProtoman(), (UInt64)Math.Round(frequency_kHz * 1000.0));
        }

        /// <summary>
        /// Gets the frequency resolution of the Synth. 
        /// </summary>
        /// <returns>Resolution kHz</returns>
        public override async Task<double> GetResolutionAsync_kHz()
        {
            return (await GetInfoAsync()).Resolution_Hz / 1000.0;
        }

        /// <summary>
        /// Set the frequency resolution of the Synth. Changing the resolution will change the operating frequency of the synth.
        /// </summary>
        /// <param name="resolution_kHz">Desired frequency resolution in kHz</param>
        /// <returns>Awaitable Task</returns>
        public override Task SetResolutionAsync_kHz(double resolution_kHz)
        {
            // Resolution is sent in whole Hz in a 32-bit field, so 0.5 kHz is sent as 500.
            return m_iwa.Client.SetSynthResolutionAsync(m_type.ToIwaProtoman(), (UInt32)Math.Round(resolution_kHz * 1000.0));
        }

        /// <summary>
        /// Get the power of the synth.
        /// </summary>
        /// <returns>SynthPower enum indicating high or normal power.</returns>
        public override async Task<SynthPower> GetPowerAsync()
        {
            return (await GetInfoAsync()).Power;
        }

        /// <summary>
        /// Set the power of the synth.
        /// </summary>
        /// <param name="power">SynthPower to change to</param>
        /// <returns>Awaitable task</returns>
        public override Task SetPowerAsync(SynthPower power)
        {
            return m_iwa.Client.SetSynthPowerAsync(m_type.ToIwaProtoman(), power.ToIwaProtoman());
        }

        /// <summary>
        /// Get the operating mode of the Synth.
        /// </summary>
        /// <returns>Enum defining the synth mode.</returns>
        public override async Task<SynthMode> GetModeAsync()
        {
            return (await GetInfoAsync()).Mode;
        }

        /// <summary>
        /// Set the operating mode of the Synth.
        /// </summary>
        /// <param name="mode">Desired mode of the synth.</param>
        /// <returns>Awaitable Task</returns>
        public override Task SetModeAsync(SynthMode mode)
        {
            return m_iwa.Client.SetSynthModeAsync(m_type.ToIwaProtoman(), mode.ToIwaProtoman());
        }

        /// <summary>
        /// Get the algorithm being used to control the synth.
        /// </summary>
        /// <returns>The current algorithm being used to control the ADF4356.</returns>
        public override async Task<SynthAlgorithm> GetAlgorithmAsync()
        {
            return (await GetInfoAsync()).Algorithm;
        }

        /// <summary>
        /// Set the algorithm being used to control the synth.
        /// </summary>
        /// <param name="algorithm">Enumeration describing which algorithm is being used to control the synth</param>
        /// <returns>Awaitable Task</returns>
        public override Task SetAlgorithmAsync(SynthAlgorithm algorithm)
        {
            return m_iwa.Client.SetSynthAlgorithmAsync(m_type.ToIwaProtoman(), algorithm.ToIwaProtoman());
        }

        /// <summary>
        /// Gets the current output channel of the synth.
        /// </summary>
        /// <returns>Current output channel of the synth.</returns>
        public override async Task<SynthOutputChannel> GetOutputChannelAsync()
        {
            return (await GetInfoAsync()).OutputChannel;
        }

        /// <summary>
        /// Sets the output channel of the synth.
        /// </summary>
        /// <param name="channel">Enumeration describing the desired output channel of the stim synth</param>
        /// <returns>Awaitable Task</returns>
        public override Task SetOutputChannelAsync(CaaCore.Enums.SynthOutputChannel channel)
        {
            // LO2's output channel is fixed, so this throws before any call to the device.
            if (m_type == SynthType.LocalOsc2)
            {
                throw new InvalidOperationException("Unable to set output channel of this synth");
            }
            return m_iwa.Client.SetSynthOutputChannelAsync(m_type.ToIwaProtoman(), channel.ToIwaProtoman());
        }

        /// <summary>
        /// Gets the Driver IC value of the Synth.
        /// </summary>
        /// <returns>Enumeration describing the synth driver</returns>
        public override async Task<SynthDriver> GetDriverAsync()
        {
            return (await GetInfoAsync()).Driver;
        }

        /// <summary>
        /// Get the status of the synth.
        /// </summary>
        /// <returns>Enumeration describing the status of the synth - Default state, Initializing or Running</returns>
        public override async Task<SynthStatus> GetStatusAsync()
        {
            return (await GetInfoAsync()).Status;
        }

        /// <summary>
        /// Gets the PLL lock status of the Synth.
        /// </summary>
        /// <returns>True if the PLL is locked, False otherwise.</returns>
        public override async Task<bool> GetLockAsync()
        {
            return (await GetInfoAsync()).Lock;
        }

        /// <summary>
        /// Get the values of all internal synth registers.
        /// </summary>
        /// <returns>A list of 32-bit integers representing all synth register values</returns>
        public override async Task<uint[]> GetRegisterValuesAsync()
        {
            // LO2 exposes 6 registers and the other synths 14. They are read one at a time in
            // address order.
            int registers = m_type == SynthType.LocalOsc2 ? 6 : 14;
            var values = new uint[registers];
            for (byte i = 0; i < values.Length; ++i)
            {
                values[i] = await m_iwa.Client.GetSynthRegValAsync(m_type.ToIwaProtoman(), i);
            }
            return values;
        }

        /// <summary>
        /// Set a synth register to a specific value. Invalid register addresses will return an ERROR response.
        /// </summary>
        /// <param name="key">Register value to set</param>
        /// <param name="val">Register value to program into the synth</param>
        /// <returns>Awaitable Task</returns>
        public override Task SetRegisterKeyValuePairAsync(byte key, uint val)
        {
            return m_iwa.Client.SetSynthKeyValAsync(m_type.ToIwaProtoman(), key, val);
        }

        /// <summary>
        /// Get whether or not phase adjusts are enabled.
        /// </summary>
        /// <returns>True if phase adjusts are enabled.</returns>
        public async Task<bool> GetPhaseAdjustEnabledAsync()
        {
            return (await GetInfoAsync()).PhaseAdjustEn;
        }

        /// <summary>
        /// Enable or disable phase adjusts. When enabled, a phase gradient will be applied between the stim and LO paths.
        /// </summary>
        /// <param name="phaseAdjustEnabled">Enable/disable phase adjusts</param>
        /// <returns>Awaitable Task</returns>
        public Task SetPhaseAdjustEnabledAsync(bool phaseAdjustEnabled)
        {
            return m_iwa.Client.SetSynthPhaseAdjustEnabledAsync(m_type.ToIwaProtoman(), phaseAdjustEnabled);
        }

        /// <summary>
        /// Get the RF divider value for the current frequency.
        /// </summary>
        /// <returns>RF divider for the current operating frequency.</returns>
        public async Task<int> GetRfDividerAsync()
        {
            // The smallest power-of-two divider that keeps the VCO at or above the minimum. At
            // 1000000 kHz: 3400000/1000000 = 3.4, ceil 4, divider 4. A frequency of 0 makes the
            // division infinite.
            return CeilPower2((int)Math.Ceiling(ADF4356_MIN_VCO_kHZ / (await GetFrequencyAsync_kHz())));
        }

        /// <summary>
        /// Get the maximum phase step for the current operating frequency.
        /// </summary>
        /// <returns>Maximum target phase step for the current operating frequency.</returns>
        public async Task<double> GetMaxPhaseStepAsync_deg()
        {
            // One divider step spans 360/divider degrees, so a divider of 4 allows up to 90°.
            return 360.0 / (await GetRfDividerAsync());
        }

        /// <summary>
        /// Gets the phase step at the current operating frequency.
        /// </summary>
        /// <returns>Phase step of the synth at the current operating frequency.</returns>
        public async Task<double> GetPhaseStepAsync_deg()
        {
            // The phase word is a 24-bit fraction of the VCO cycle, scaled down by the divider. A
            // value of 2^23 with divider 4 gives 180/4 = 45°.
            return (await GetInfoAsync()).PhaseAdjustValue * 360.0 / (1 << 24) / (await GetRfDividerAsync());
        }

        /// <summary>
        /// Configure a phase step. Requires that phase adjusts are enabled. Will throw an ArgumentException if the requested phase step cannot be met at the current operating frequency.
        /// </summary>
        /// <param name="phaseStep_deg">Desired phase step</param>
        /// <returns>Awaitable Task</returns>
        /// <exception cref="ArgumentException">Thrown if the requested phase step cannot be met at the current operating frequency</exception>
        public async Task SetPhaseStepAsync_deg(double phaseStep_deg)
        {
            // Only the upper bound is checked. Negative steps are not rejected here.
            if (phaseStep_deg > await GetMaxPhaseStepAsync_deg())
            {
                throw new ArgumentException($"Value ({phaseStep_deg} deg) is greater then maximum allowed ({await GetMaxPhaseStepAsync_deg()} deg) at current frequency ({await GetFrequencyAsync_kHz()} kHz).");
            }

            // The inverse of the read-back formula, clamped to the 24-bit maximum. Exactly the
            // maximum step would give 2^24, which becomes 2^24-1.
            uint phaseValue = Math.Min((uint)Math.Round(phaseStep_deg / 360 * (1 << 24) * await GetRfDividerAsync()), (1u << 24) - 1);
            await m_iwa.Client.SetSynthPhaseAdjustValueAsync(m_type.ToIwaProtoman(), phaseValue);
        }

        /// <summary>
        /// Returns the nearest power of 2 greater than or equal to the provided argument.
        /// </summary>
        /// <param name="x">Integer value</param>
        /// <returns>
        /// Returns the smallest integer y such that 2^y >= the provided integer.
        /// </returns>
        private static int CeilPower2(int x)
        {
            // Zero, one and negative inputs all map to 1, so the divider is never below 1.
            if (x < 2)
            {
                return 1;
            }
            // floor(log2(x-1))+1 rounds up to a power of two: x=5 gives log2(4)=2, so 8; x=4 gives
            // floor(log2 3)=1, so 4.
            return (int)Math.Pow(2, (int)Math.Log(x - 1, 2) + 1);
        }

        /// <summary>
        /// Instantly increment the current phase of the synth. This will only have an effect if phase adjusts are enabled.
        /// </summary>
        /// <returns>Awaitable Task</returns>
        public async Task IncrementPhaseAsync()
        {
            await m_iwa.Client.IncrementSynthPhaseAsync(m_type.ToIwaProtoman());
        }
    }
}
