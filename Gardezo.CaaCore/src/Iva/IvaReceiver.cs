/*
 * Adapts the generic receiver interface to the iVA device client. Frequencies cross the client in
 * Hz and are presented in kHz, while filter offset and bandwidth values pass straight through. The
 * bandwidth calibration date is cached. It is refilled from the device on the first read and after
 * each write made through this class, and each write raises BandwidthCalDateChanged.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.Iva.Calibration;
using Gardezo.CaaCore.IvaProtoMan;
using System;
using System.Threading.Tasks;

namespace Gardezo.CaaCore.Iva
{
    public class IvaReceiver : CaaReceiver
    {
        private Iva m_iva;
        private DateTime m_date;
        /// <summary>
        /// Starts true so the first GetBandwidthCalDateAsync reads from the device; each
        /// SetBandwidthCalDateAsync sets it again, and it is cleared once m_date holds a fresh
        /// value.
        /// </summary>
        private bool m_bandwidthCalDateUpdated = true;

        public IvaReceiver(Iva iva)
        {
            m_iva = iva;
        }

        public override event EventHandler BandwidthCalDateChanged;

        public override async Task<double> GetFrequencyAsync_kHz()
        {
            // The client reports Hz, so dividing by 1000 gives kHz: 2450000000 Hz reads as 2450000
            // kHz.
            var value = await m_iva.Client.GetReceiverFrequencyAsync();
            return value / 1000.0;
        }

        public override async Task SetFrequencyAsync_kHz(double value)
        {
            // Rounded to the nearest whole Hz before the unsigned cast, so 2450000.0004 kHz is
            // sent as 2450000000 Hz.
            await m_iva.Client.SetReceiverFrequencyAsync((ulong)Math.Round(value * 1000.0));
        }

        public override async Task<LoInjectionSide> GetLoInjectionSideAsync(LocalOscillator localOsc)
        {
            if(localOsc != LocalOscillator.LocalOsc1)
            {
                throw new ArgumentException("Invalid local oscillator for iVA", nameof(localOsc));
            }
            // The enum cast maps by underlying numeric value, so the device enum and
            // LoInjectionSide must keep matching numbers.
            return (LoInjectionSide)await m_iva.Client.GetReceiverLOInjectionSideAsync();
        }

        public override Task SetLoInjectionSideAsync(LocalOscillator localOsc, LoInjectionSide injectionSide)
        {
            if (localOsc != LocalOscillator.LocalOsc1)
            {
                throw new ArgumentException("Invalid local oscillator for iVA", nameof(localOsc));
            }
            return m_iva.Client.SetReceiverLOInjectionSideAsync((LOInjectionSide)injectionSide);
        }

        public override Task<float> GetIFFilterOffsetAsync_kHz()
        {
            return m_iva.Client.GetReceiverIFFilterFreqOffsetAsync();
        }

        public override Task SetIFFilterOffsetAsync_kHz(float value)
        {
            return m_iva.Client.SetReceiverIFFilterFreqOffsetAsync(value);
        }

        public override Task<float> GetIFBandwidthAsync_kHz()
        {
            return m_iva.Client.GetIFBWAsync();
        }

        public override Task SetIFBandwidthAsync_kHz(float value)
        {
            return m_iva.Client.SetIFBWAsync(value);
        }

        public override Task<float> GetHalfPowerBandwidthAsync_kHz()
        {
            return m_iva.Client.GetHPBWAsync();
        }

        public override Task SetHalfPowerBandwidthAsync_kHz(float value)
        {
            return m_iva.Client.SetHPBWAsync(value);
        }

        public override async Task<DateTime> GetBandwidthCalDateAsync()
        {
            if (m_bandwidthCalDateUpdated)
            {
                var result = await m_iva.Client.GetBandwidthCalDateAsync();
                // A year of 0 cannot form a DateTime, so the default date given here is written to
                // the device and read back before conversion.
                if(result.Year == 0)
                {
                    await SetBandwidthCalDateAsync(new DateTime(2000, 01, 01, 00, 00, 00));
                    result = await m_iva.Client.GetBandwidthCalDateAsync();
                }
                // The stored fields are taken as UTC; once the flag is cleared, later calls return
                // this cached value without a device round trip.
                m_date = new DateTime(result.Year, result.Month, result.Day, result.Hour, result.Minute, result.Second, DateTimeKind.Utc);
                m_bandwidthCalDateUpdated = false;
            }
            return m_date;
        }

        public override async Task SetBandwidthCalDateAsync(DateTime value)
        {
            // Each component is narrowed to the device field widths (year to ushort, the rest to
            // byte) and used as given, with no conversion by DateTimeKind.
            var date = new DateTimeT()
            {
                Year = (ushort)value.Year,
                Month = (byte)value.Month,
                Day = (byte)value.Day,
                Hour = (byte)value.Hour,
                Minute = (byte)value.Minute,
                Second = (byte)value.Second
            };

            await m_iva.Client.SetBandwidthCalDateAsync(date);
            // Marks the cache stale so the next get reads back what the device holds, then
            // notifies listeners.
            m_bandwidthCalDateUpdated = true;
            BandwidthCalDateChanged?.Invoke(this, new EventArgs());
        }
    }
}
