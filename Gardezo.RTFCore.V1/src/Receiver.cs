using System;

using Mirotix.Platform;

namespace Gardezo.RTFCore
{
    public class Receiver
    {
        private RTF m_rtf;
        private bool m_modeControl;
        private int m_sweepNumber;
        private bool m_sweeping;
        private bool m_cancelled;
        private String m_logFileName;

        internal Receiver(RTF rtf)
        {
            m_rtf = rtf;
            m_rtf.Opened += new RTF.OpenedHandler(OnRTFOpened);
        }

        public String LogFileName
        {
            get { return m_logFileName; }
            set { m_logFileName = value;  }
        }

        void OnRTFOpened(RTF sender, String remoteVersion)
        {
            // The settings from Configuration are pushed to the device on every open, replacing
            // any earlier runtime changes.
            Averaging = m_rtf.Configuration.Rx.Averaging;
            m_rtf.Synth[Synth.Type.LO].Power_dBm = m_rtf.Configuration.Rx.LOPower_dBm;
            m_rtf.Synth[Synth.Type.RL].Power_dBm = m_rtf.Configuration.Rx.RLPower_dBm;
        }

        public ReceiverInfo Info
        {
            get
            {
                return GetInfo(0);
            }
        }

        public ReceiverInfo GetInfo(int timeout_ms)
        {
            // Get raw receiver info
            ReceiverInfo ret = GetCalibratedInfo(timeout_ms);

            int iterations;

            if (ModeControl)
            {
                // If we're in PIM mode, look for signals powerful enough to switch to DO mode
                if (ret.Mode == RTFMode.PIM_1 && ret.PowerPrimary_dBm > m_rtf.Configuration.Rx.PIMMonotonicLimit_dBm)
                {
                    // The switch to PIM_2 stays in effect even when the PIM_2 reading is rejected,
                    // so the next call starts in PIM_2 and may switch back.
                    m_rtf.Mode = RTFMode.PIM_2;
                    ReceiverInfo ret2 = GetCalibratedInfo(timeout_ms);

                    // A PIM_2 reading is accepted only above PIMSwitchPoint_dBm. This matches the
                    // test that drops back to PIM_1 at or below that point, so a reading is not
                    // bounced between modes.
                    if (ret2.PowerPrimary_dBm > m_rtf.Configuration.Rx.PIMSwitchPoint_dBm)
                    {
                        ret = ret2;
                    }
                }

                // If we're in DO mode, look for signals weak enough to switch back to PIM mode
                else if (ret.Mode == RTFMode.PIM_2 && ret.PowerPrimary_dBm <= m_rtf.Configuration.Rx.PIMSwitchPoint_dBm)
                {
                    m_rtf.Mode = RTFMode.PIM_1;
                    ret = GetCalibratedInfo(timeout_ms);
                }

                // If we're in RL-1 mode, look for signals weak enough to switch to RL-2 mode
                else if (ret.Mode == RTFMode.RL_1 && ret.PowerPrimary_dBm <= m_rtf.Configuration.Rx.RLThreshold_dB)
                {
                    m_rtf.Mode = RTFMode.RL_2;
                    ReceiverInfo ret2 = GetCalibratedInfo(timeout_ms);

                    // If the signal was stronger in RL_1 mode, switch back to RL_1
                    if (ret.PowerPrimary_dBm > ret2.PowerPrimary_dBm)
                    {
                        m_rtf.Mode = RTFMode.RL_1;
                    }
                    else
                    {
                        ret = ret2;
                    }
                }
            }

            // If phase is inconsistent due to a bad CDR lock, retry data acquisition
            for (iterations = 0; iterations++ < 3 && ret.VPhaseMax - ret.VPhaseMin > m_rtf.Configuration.Rx.MaxVPhaseDelta; ret = GetCalibratedInfo(timeout_ms))
            {
            }

            // If we ended up in RL-2 mode, go back to RL-1 mode so we don't get confused later
            if (ModeControl && ret.Mode == RTFMode.RL_2)
            {
                m_rtf.Mode = RTFMode.RL_1;
            }

            // If the signal phase is dithering, replace the instantaneous value with a calibrated average
            if (ret.VPhaseMax - ret.VPhaseMin > m_rtf.Configuration.Rx.MaxVPhaseDelta)
            {
                // Uses the midpoint of VPhaseMin and VPhaseMax rather than VPhase for a phase that
                // still varies beyond MaxVPhaseDelta after the retries.
                ret.Phase_deg = m_rtf.Calibration.PhaseDet.GetCalibratedPhase_deg((ret.VPhaseMin + ret.VPhaseMax) / 2);
            }

            // If we're in PIM mode, replace the pre-distorter phase with (hopefully) a signal phase only
            if (ret.Mode == RTFMode.PIM_1)
            {
                double? phaseOffset = m_rtf.Calibration.PhaseOffset.GetPhaseOffset_deg(ret.Frequency_kHz);
                // Either value may be missing, for example when no offset is calibrated at this
                // frequency. In that case the phase is left as calibrated.
                if (ret.Phase_deg != null && phaseOffset != null)
                {
                    ret.Phase_deg = Maths.ReducePhase(ret.Phase_deg.Value - phaseOffset.Value);
                }
            }

            return ret;
        }

        private ReceiverInfo GetCalibratedInfo(int timeout_ms)
        {
            // Get raw receiver info
            ReceiverInfo ret = GetRawInfo(timeout_ms);

            // We may or may not be using these, but we still want to create log entries for them
            ret.PowerPrimary_dBm = m_rtf.Calibration.PriRx.GetCalibratedPower(m_rtf, ret.Mode, ret.Frequency_kHz, ret.RssiPrimary);
            ret.PowerReference_dBm = m_rtf.Calibration.RefRx.GetCalibratedPower(ret.Frequency_kHz, ret.RssiReference);

            // Calibrate phase
            ret.Phase_deg = m_rtf.Calibration.PhaseDet.GetCalibratedPhase_deg(ret.VPhase);

            return ret;
        }

        public ReceiverInfo GetRawInfo(int timeout_ms)
        {
            ReceiverInfo ret;
            // The timeout is narrowed to ushort, so values above 65535 or below zero wrap.
            ret = new ReceiverInfo(m_rtf, m_rtf.m_client.RxPoll((ushort)timeout_ms));
            return ret;
        }

        public bool ModeControl
        {
            get { return m_modeControl; }
            set { m_modeControl = value; }
        }

        public UInt16 Averaging
        {
            // This property is write-only. The value is sent straight to the device and is not
            // kept here.
            set
            {
                m_rtf.m_client.SetNumberSamples(value);
            }
        }
    }
}
