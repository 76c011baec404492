/*
 * Reads measurements from an RTF device's receiver, calibrates them, and can switch the device
 * between paired modes when levels cross configured limits. The constructor hooks the device's
 * Opened event, so averaging and synth powers from configuration are reapplied whenever it opens.
 * GetInfo takes raw readings through GetRawInfo, calibrates them in GetCalibratedInfo, optionally
 * switches modes and re-reads, and then corrects the phase. ReceiverInfo turns the accumulated
 * sums in a poll result into per-sample values, and ReflectionCoefficient converts between
 * dB/degree and complex forms.
 */
using System;

using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Maths.SpectralAnalysis;
using Gardezo.RtfCore.Protoman.Rtf;

namespace Gardezo.RtfCore
{
    public class Receiver
    {
        RTF m_rtf;
        string m_logFileName;

        internal Receiver(RTF rtf)
        {
            m_rtf = rtf;
            m_rtf.Opened += new RTF.OpenedHandler(OnRTFOpened);
        }

        public string LogFileName
        {
            get { return m_logFileName; }
            set { m_logFileName = value; }
        }

        /// <summary>
        /// Configuration values are pushed on every open, so changes to configuration take effect
        /// at the next open.
        /// </summary>
        void OnRTFOpened(RTF sender, string remoteVersion)
        {
            Averaging = m_rtf.Configuration.Rx.Averaging;
            m_rtf.Synth[Synth.Type.LO].Power_dBm = m_rtf.Configuration.Rx.LOPower_dBm;
            m_rtf.Synth[Synth.Type.RL].Power_dBm = m_rtf.Configuration.Rx.RLPower_dBm;
            return;
        }

        // Gets info about the receiver without blocking.
        public ReceiverInfo Info
        {
            get { return GetInfo(0); }
        }

        // Gets info about the receiver.  Blocks until a valid reading is available in the specified timeout.
        public ReceiverInfo GetInfo(int timeout_ms)
        {
            ReceiverInfo info = GetCalibratedInfo(timeout_ms);
            if (ModeControl)
            {
                // PIM_2 replaces the PIM_1 reading only if its power exceeds the switch point.
                // Either way the device is left in PIM_2.
                if (info.Mode == RtfMode.PIM_1 && info.PowerPrimary_dBm > m_rtf.Configuration.Rx.PIMMonotonicLimit_dBm)
                {
                    m_rtf.Mode = RtfMode.PIM_2;
                    ReceiverInfo info2 = GetCalibratedInfo(timeout_ms);
                    if (info2.PowerPrimary_dBm > m_rtf.Configuration.Rx.PIMSwitchPoint_dBm)
                    {
                        info = info2;
                    }
                }
                else if (info.Mode == RtfMode.PIM_2 && info.PowerPrimary_dBm <= m_rtf.Configuration.Rx.PIMSwitchPoint_dBm)
                {
                    // Drops back to PIM_1 and takes a fresh reading in that mode.
                    m_rtf.Mode = RtfMode.PIM_1;
                    info = GetCalibratedInfo(timeout_ms);
                }
                else if (info.Mode == RtfMode.RL_1 && info.PowerPrimary_dBm <= m_rtf.Configuration.Rx.RLThreshold_dB)
                {
                    // Tries RL_2 and keeps whichever reading has the higher primary power,
                    // restoring RL_1 if the first one was higher. If either power is null the
                    // comparison is false, so the RL_2 reading is kept.
                    m_rtf.Mode = RtfMode.RL_2;
                    ReceiverInfo info2 = GetCalibratedInfo(timeout_ms);
                    if (info.PowerPrimary_dBm > info2.PowerPrimary_dBm)
                    {
                        m_rtf.Mode = RtfMode.RL_1;
                    }
                    else
                    {
                        info = info2;
                    }
                }
            }

            int i = 0;
            // The counter is incremented before the spread check, so at most three extra readings
            // are taken (i = 0, 1, 2).
            while (i++ < 3 && info.VPhaseMax - info.VPhaseMin > m_rtf.Configuration.Rx.MaxVPhaseDelta)
            {
                 info = GetCalibratedInfo(timeout_ms);
            }
            // RL_2 serves only the current reading, so the next call starts again from RL_1.
            if (ModeControl && info.Mode == RtfMode.RL_2)
            {
                m_rtf.Mode = RtfMode.RL_1;
            }
            if (info.VPhaseMax - info.VPhaseMin > m_rtf.Configuration.Rx.MaxVPhaseDelta)
            {
                // If the spread is still too wide, the phase is taken 15 counts inside the nearer
                // extreme. For example, with min 100, max 300 and VPhase 250, 150 > 100, so 285 is
                // used.
                if (info.VPhase - info.VPhaseMin > .5 * (info.VPhaseMax - info.VPhaseMin))
                {
                    info.Phase_deg = m_rtf.Calibration.PhaseDet.GetCalibratedPhase_deg(info.VPhaseMax - 15);
                }
                else
                {
                    info.Phase_deg = m_rtf.Calibration.PhaseDet.GetCalibratedPhase_deg(info.VPhaseMin + 15);
                }
            }
            if (info.Mode == RtfMode.PIM_1)
            {
                // The frequency-dependent offset applies only in PIM_1 and is skipped when either
                // value is null.
                double? phase = m_rtf.Calibration.PhaseOffset.GetPhaseOffset_deg(info.Frequency_kHz);
                if (info.Phase_deg != null && phase != null)
                {
                    info.Phase_deg = Gardezo.Platform.Maths.ReducePhase((double)info.Phase_deg - (double)phase);
                }
            }
            return info;
        }

        // Gets info about the receiver, including calibrated results.
        private ReceiverInfo GetCalibratedInfo(int timeout_ms)
        {
            // Mode and frequency come from the raw reading. Only the primary calibration also
            // receives the device.
            ReceiverInfo info = GetRawInfo(timeout_ms);
            info.PowerPrimary_dBm = m_rtf.Calibration.PriRx.GetCalibratedPower(m_rtf, info.Mode, info.Frequency_kHz, info.RssiPrimary);
            info.PowerReference_dBm = m_rtf.Calibration.RefRx.GetCalibratedPower(info.Frequency_kHz, info.RssiReference);
            info.Phase_deg = m_rtf.Calibration.PhaseDet.GetCalibratedPhase_deg(info.VPhase);
            return info;
        }

        // Gets the raw info about the receiver.  Blocks until a valid reading is available in this timeout.
        public ReceiverInfo GetRawInfo(int timeout_ms)
        {
            // A timeout outside 0 to 65535 wraps when cast to ushort.
            return new ReceiverInfo(m_rtf, m_rtf.m_client.RxPoll((ushort)timeout_ms));
        }

        /// <summary>
        /// Defaults to false, which leaves the device mode unchanged in GetInfo.
        /// </summary>
        public bool ModeControl
        {
            get;
            set;
        }

        /// <summary>
        /// Write-only; the value goes straight to the device as the number of samples to average.
        /// </summary>
        public ushort Averaging
        {
            set { m_rtf.m_client.SetNumberSamples(value); }
        }
    }

    public class ReceiverInfo
    {
        public double RssiPrimary;
        public double RssiReference;

        public double VPhase;
        public double VPhaseMin;
        public double VPhaseMax;

        public bool Ready;

        public RtfMode Mode;

        public double Frequency_kHz;

        public double? PowerPrimary_dBm, PowerReference_dBm;
        public double? Phase_deg;

        internal ReceiverInfo(RTF rtf, RxInfo info)
        {
            // Each value is a sum divided by its sample count, and the cast makes this floating
            // division. A zero count gives infinity or NaN rather than an exception.
            RssiPrimary = (double)info.RssiPrimary.Value / info.RssiPrimary.Samples;
            RssiReference = (double)info.RssiReference.Value / info.RssiReference.Samples;

            VPhase = (double)info.Vphase.Value / info.Vphase.Samples;
            VPhaseMin = info.MinPhase;
            VPhaseMax = info.MaxPhase;

            Ready = info.Ready;

            // Mode is decoded from the switch state reported with the reading, not from the last
            // mode requested.
            Mode = rtf.GetMode(new SwitchState(info.State));

            // Frequency is read from the LO synth when this object is built, not from the poll
            // result.
            Frequency_kHz = rtf.Synth[Synth.Type.LO].RxFrequency_kHz;


        }
    }

    public struct ReflectionCoefficient
    {
        public double Magnitude_dB;
        public double Phase_deg;

        public ReflectionCoefficient(double mag_dB, double phase_deg)
        {
            Magnitude_dB = mag_dB;
            Phase_deg = phase_deg;
        }

        public ReflectionCoefficient(ComplexNumber c)
        {
            // A zero magnitude gives negative infinity. A magnitude of 0.5 gives about -6.02 dB.
            Magnitude_dB = 20 * Math.Log10(ComplexMath.Mag(c));
            Phase_deg = ComplexMath.Phase(c) * 180 / Math.PI;
        }

        public ComplexNumber ToComplexNumber()
        {
            return EstimatorUtils.ToComplexRL(Magnitude_dB, Phase_deg);
        }
    }

}
