/*
 * Exposes the transmitter frequency in kHz over the device client, which works in Hz. Reads divide
 * by 1000, and writes multiply by 1000 and round, so 915.5 kHz is sent as 915500.
 */
using System;
using System.Threading.Tasks;

namespace Gardezo.CaaCore.Iva
{
    public class IvaTransmitter : CaaTransmitter
    {
        private Iva m_iva;

        public IvaTransmitter(Iva iva)
        {
            m_iva = iva;
        }

        public override async Task<double> GetFrequencyAsync_kHz()
        {
            var value = await m_iva.Client.GetTransmitterFrequencyAsync();
            return value / 1000.0;
        }

        public override Task SetFrequencyAsync_kHz(double value)
        {
            return m_iva.Client.SetTransmitterFrequencyAsync((ulong)Math.Round(value * 1000.0));
        }
    }
}
