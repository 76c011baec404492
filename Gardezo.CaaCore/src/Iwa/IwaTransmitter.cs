using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.IwaProtoMan;
using System;
using System.Threading.Tasks;

namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// CaaTransmitter methods specific to the iWA.
    /// </summary>
    public class IwaTransmitter : CaaTransmitter
    {

        private readonly Iwa m_iwa;

        /// <summary>
        /// The transmitter is tuned through the shared client of the given instrument.
        /// </summary>
        public IwaTransmitter(Iwa iwa) 
        {
            m_iwa = iwa;
        }

        /// <summary>
        /// Get the tuned frequency (in kHz) of the Transmitter.
        /// </summary>
        /// <returns>Awaitable Task</returns>
        public override async Task<double> GetFrequencyAsync_kHz()
        {
            UInt64 value = await m_iwa.Client.GetTransmitterFrequencyAsync();
            return value / 1000.0;
        }

        /// <summary>
        /// Set the tuned frequency (in kHz) of the Transmitter.
        /// </summary>
        /// <returns>Awaitable Task</returns>
        public override Task SetFrequencyAsync_kHz(double value)
        {
            // Rounds to whole Hz before sending, as in the receiver.
            return m_iwa.Client.SetTransmitterFrequencyAsync((UInt64)Math.Round(value * 1000));
        }

        /// <summary>
        /// Gets the attenuation(dB) of the stim path of the iWA.
        /// </summary>
        /// <returns>Attenuation of the stim path in dB</returns>
        public async Task<double> GetAttenuationAsync_dB()
        {
            // The device value counts quarter-dB steps.
            return await m_iwa.Client.GetTransmitterAttenuationAsync() / 4.0;
        }

        /// <summary>
        /// Sets the attenuation(dB) of the stim path of the iWA.
        /// </summary>
        /// <param name="value">Desired attenuation in dB</param>
        /// <returns>Awaitable Task</returns>
        public Task SetAttenuationAsync_dB(double value)
        {
            // Truncates to quarter-dB steps in a byte. 10.1 dB is sent as 40 (10 dB), and the
            // usable range is 0 to 63.75 dB.
            return m_iwa.Client.SetTransmitterAttenuationAsync((byte)(value * 4));
        }
    }
}
