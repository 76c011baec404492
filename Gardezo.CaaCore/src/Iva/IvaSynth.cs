/*
 * Controls one synthesizer of the iVA, selected by its SynthType, through the device client.
 * Getters read from a SynthInfo snapshot that PollInfoAsync takes and that is fetched lazily on
 * first use. Setters write to the device without touching that snapshot, so a get after a set
 * returns the old value until PollInfoAsync runs again. Values cross the client in Hz and are
 * presented in kHz.
 */
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.IvaProtoMan;
using System.Threading.Tasks;
using SynthAlgorithm = Gardezo.CaaCore.Enums.SynthAlgorithm;
using SynthMode = Gardezo.CaaCore.Enums.SynthMode;
using SynthPower = Gardezo.CaaCore.Enums.SynthPower;
using SynthStatus = Gardezo.CaaCore.Enums.SynthStatus;

namespace Gardezo.CaaCore.Iva
{
    public partial class IvaSynth : CaaSynth
    {
        private readonly Iva m_iva;
        private readonly SynthType m_type;
        /// <summary>
        /// Null until the first poll, then replaced whole by each PollInfoAsync.
        /// </summary>
        private SynthInfo m_info;

        public IvaSynth(Iva iva, SynthType type)
        {
            m_iva = iva;
            m_type = type;
        }

        private async Task<SynthInfo> GetInfoAsync()
        {
            if(m_info == null)
            {
                await PollInfoAsync();
            }

            return m_info;
        }

        public override async Task PollInfoAsync()
        {
            // The poll reply replaces the whole cache, so every getter sees values from the same
            // moment.
            m_info = new SynthInfo(await m_iva.Client.SynthPollAsync(m_type.ToIvaProtoman()));
        }

        public override async Task<double> GetFrequencyAsync_kHz()
        {
            var info = await GetInfoAsync();
            return info.Frequency_Hz / 1000.0;
        }

        public override Task SetFrequencyAsync_kHz(double frequency_kHz)
        {
            // Rounded to whole Hz before the cast: 1000.0004 kHz is sent as 1000000 Hz.
            return m_iva.Client.SetSynthFrequencyAsync(m_type.ToIvaProtoman(), (ulong)System.Math.Round(frequency_kHz * 1000.0));
        }

        public override async Task<double> GetResolutionAsync_kHz()
        {
            var info = await GetInfoAsync();
            return info.Resolution_Hz / 1000.0;
        }

        public override Task SetResolutionAsync_kHz(double resolution_kHz)
        {
            // Resolution goes as a uint of Hz, so 0.5 kHz is sent as 500.
            return m_iva.Client.SetSynthResolutionAsync(m_type.ToIvaProtoman(), (uint)System.Math.Round(resolution_kHz * 1000.0));
        }

        public override async Task<SynthPower> GetPowerAsync()
        {
            var info = await GetInfoAsync();
            return info.Power;
        }

        public override Task SetPowerAsync(SynthPower power)
        {
            return m_iva.Client.SetSynthPowerAsync(m_type.ToIvaProtoman(), power.ToIvaProtoman());
        }

        public override async Task<SynthMode> GetModeAsync()
        {
            var info = await GetInfoAsync();
            return info.Mode;
        }

        public override Task SetModeAsync(SynthMode mode)
        {
            return m_iva.Client.SetSynthModeAsync(m_type.ToIvaProtoman(), mode.ToIvaProtoman());
        }

        public override async Task<SynthAlgorithm> GetAlgorithmAsync()
        {
            var info = await GetInfoAsync();
            return info.Algorithm;
        }

        public override Task SetAlgorithmAsync(SynthAlgorithm algorithm)
        {
            return m_iva.Client.SetSynthAlgorithmAsync(m_type.ToIvaProtoman(), algorithm.ToIvaProtoman());
        }

        public override async Task<SynthOutputChannel> GetOutputChannelAsync()
        {
            var info = await GetInfoAsync();
            return info.OutputChannel;
        }

        public override Task SetOutputChannelAsync(SynthOutputChannel channel)
        {
            // The method is not async, so the exception is thrown at the call itself rather than
            // through the returned task.
            throw new System.InvalidOperationException("Unable to set output channel of this synth");
        }

        public override Task<SynthDriver> GetDriverAsync()
        {
            // Reported as a fixed value without querying the device.
            return Task.FromResult(SynthDriver.Driver_SI5345);
        }

        public override async Task<SynthStatus> GetStatusAsync()
        {
            var info = await GetInfoAsync();
            return info.Status;
        }

        public override async Task<bool> GetLockAsync()
        {
            var info = await GetInfoAsync();
            return info.Lock;
        }

        public override async Task<uint[]> GetRegisterValuesAsync()
        {
            var values = new uint[6];
            // Reads registers 0 to 5 one at a time, each awaited before the next, so six client
            // calls are made in order.
            for(byte i = 0; i < values.Length; ++i)
            {
                values[i] = await m_iva.Client.GetSynthRegValAsync(m_type.ToIvaProtoman(), i);
            }
            return values;
        }
    }
}
