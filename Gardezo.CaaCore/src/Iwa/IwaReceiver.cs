using Gardezo.CaaCommon;
using Gardezo.CaaCore.IwaProtoMan;
using Gardezo.CaaCore.Enums;
using System;
using System.Threading.Tasks;
using LocalOscillator = Gardezo.CaaCore.Enums.LocalOscillator;

namespace Gardezo.CaaCore.Iwa
{
    using LoInjectionSide = CaaCommon.LoInjectionSide;

    /// <summary>
    /// Implementation of the receiver interface for the iWA.
    /// </summary>
    public class IwaReceiver : CaaReceiver
    {
        private Iwa m_iwa;

        /// <summary>
        /// Initialize a new iWA Receiver instance.
        /// </summary>
        /// <param name="iwa">Handle to the Iwa</param>
        public IwaReceiver(Iwa iwa)
        {
            m_iwa = iwa;
        }

        /// <summary>
        /// Get the tuned frequency (in kHz) of the receiver.
        /// </summary>
        /// <returns>Tuned frequency in kHz</returns>
        public override async Task<double> GetFrequencyAsync_kHz()
        {
            // The device reports the receiver frequency as an integer in Hz; dividing by 1000.0
            // keeps sub-kHz precision, so 1234567 Hz reads back as 1234.567 kHz.
            ulong value = await m_iwa.Client.GetReceiverFrequencyAsync();
            return value / 1000.0;
        }

        /// <summary>
        /// Set the tuned frequency (in kHz) of the receiver.
        /// </summary>
        /// <param name="value">Frequency in kHz</param>
        /// <returns>Awaitable Task</returns>
        public override Task SetFrequencyAsync_kHz(double value)
        {
            // Rounds to the nearest whole Hz before the cast, so 1000.0004 kHz is sent as 1000000
            // Hz. A negative input has no meaning for the unsigned field, so callers must pass
            // zero or more.
            return m_iwa.Client.SetReceiverFrequencyAsync((ulong)Math.Round(value * 1000));
        }

        /// <summary>
        /// Get the current LO injection side setting.
        /// </summary>
        /// <param name="localOsc">LO1 - the LO1 injection can be set by the user, LO2 - LO2 is fixed as low-side</param>
        /// <returns>Awaitable Task</returns>
        public override async Task<LoInjectionSide> GetLoInjectionSideAsync(LocalOscillator localOsc)
        {
            // Only LO1 is read from the device. LO2 is fixed by hardware and is answered locally
            // without a device call.
            switch(localOsc)
            {
                case LocalOscillator.LocalOsc1:
                    // The device enum is cast straight to the common enum, so the two must keep
                    // matching numeric values.
                    return (LoInjectionSide)(await m_iwa.Client.GetReceiverLOInjectionSideAsync());
                case LocalOscillator.LocalOsc2:
                    // LO2 always reports low-side, matching the rule that its side cannot be set.
                    return CaaCommon.LoInjectionSide.Low;
                default:
                    throw new ArgumentException($"Invalid local oscillator for iWA - {localOsc}", "localOsc");
            }
        }

        /// <summary>
        /// Set the current LO injection side setting.
        /// </summary>
        /// <param name="localOsc">LO1 - the LO1 injection can be set by the user, LO2 - LO2 is fixed as low-side</param>
        /// <param name="injectionSide">Side on which the LO should injected into the IF, low-side or high-side</param>
        /// <returns>Awaitable Task</returns>
        public override Task SetLoInjectionSideAsync(LocalOscillator localOsc, LoInjectionSide injectionSide)
        {
            switch (localOsc)
            {
                case LocalOscillator.LocalOsc1:
                    // Same cast in the other direction, which relies on the common enum and the
                    // device enum sharing numeric values.
                    return m_iwa.Client.SetReceiverLOInjectionSideAsync((LOInjectionSide)injectionSide);
                case LocalOscillator.LocalOsc2:
                    // This throws instead of ignoring the request, so callers learn that an LO2
                    // change had no effect.
                    throw new InvalidOperationException("LO2 injection side cannot be set by the user");
                default:
                    throw new ArgumentException($"Invalid local oscillator for iWA - {localOsc}", "localOsc");
            }
        }

        /// <summary>
        /// Get the frequency offset (in kHz) from the IF frequency of the receiver.
        /// </summary>
        /// <returns>Awaitable Task</returns>
        public override Task<float> GetIFFilterOffsetAsync_kHz()
        {
            // Passed straight through, so the device must already report the offset in kHz.
            return m_iwa.Client.GetReceiverIFFilterFreqOffsetAsync();
        }

        /// <summary>
        /// Set the frequency offset (in kHz) from the IF frequency of the receiver.
        /// </summary>
        /// <param name="value">IF filter offset frequency in kHz</param>
        /// <returns>Awaitable Task</returns>
        public override Task SetIFFilterOffsetAsync_kHz(float value)
        {
            return m_iwa.Client.SetReceiverIFFilterFreqOffsetAsync(value);
        }

        /// <summary>
        /// Not supported on iWA.
        /// </summary>
        /// <returns>Never returns</returns>
        /// <exception cref="InvalidOperationException">Is always thrown</exception>
        public override Task<float> GetIFBandwidthAsync_kHz()
        {
            // The bandwidth and calibration-date members below throw synchronously rather than
            // returning a faulted Task, so the exception surfaces at the call, before any await.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Not supported on iWA.
        /// </summary>
        /// <param name="value">Bandwidth in kHz</param>
        /// <returns>Never returns</returns>
        /// <exception cref="InvalidOperationException">Is always thrown</exception>
        public override Task SetIFBandwidthAsync_kHz(float value)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Not supported on iWA.
        /// </summary>
        /// <returns>Never returns</returns>
        /// <exception cref="InvalidOperationException">Is always thrown</exception>
        public override Task<float> GetHalfPowerBandwidthAsync_kHz()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Not supported on iWA.
        /// </summary>
        /// <param name="value">Half-power bandwidth</param>
        /// <returns>Never returns</returns>
        /// <exception cref="InvalidOperationException">Is always thrown</exception>
        public override Task SetHalfPowerBandwidthAsync_kHz(float value)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Not supported on iWA. Never raised.
        /// </summary>
        public override event EventHandler BandwidthCalDateChanged;

        /// <summary>
        /// Not supported on iWA.
        /// </summary>
        /// <returns>Never returns</returns>
        /// <exception cref="InvalidOperationException">Is always thrown</exception>
        public override Task<DateTime> GetBandwidthCalDateAsync()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Not supported on iWA.
        /// </summary>
        /// <param name="value">Calibration date</param>
        /// <returns>Never returns</returns>
        /// <exception cref="InvalidOperationException">Is always thrown</exception>
        public override Task SetBandwidthCalDateAsync(DateTime value)
        {
            throw new InvalidOperationException();
        }
    }
}
