/*
 * Wraps one of two synthesizers (LO or RL) on a device reached through a client, and turns kHz
 * requests into corrected oscillator settings. Requested frequencies get a ppm reference
 * correction plus, for LO only, a calibrated filter offset. Receive frequencies first add a
 * per-synth configured offset. Frequency reads poll the client afresh through Info.
 */
using System;

namespace Gardezo.RTFCore
{
    public class Synth
    {
        private RTF m_rtf;
        private ProtoMan.RTF.Client m_client;
        public enum Type : byte { LO, RL }
        /// <summary>
        /// Cast by value to the client's synth enum on every client call, so its numeric value
        /// picks the hardware synth.
        /// </summary>
        private Type m_synth;

        internal Synth(RTF rtf, ProtoMan.RTF.Client client, Type synth)
        {
            m_rtf = rtf;
            m_client = client;
            m_synth = synth;
        }

        public SynthInfo Info
        {
            get { return new SynthInfo(this, m_client.SynthPoll((ProtoMan.RTF.Synth)m_synth)); }
        }
        public uint Frequency_kHz
        {
            get
            {
                return Info.Frequency_kHz;
            }
            set
            {
                // Example: LO at 1000000 kHz with 2 ppm and filter offset 3.0 gives Round(2)+3 =
                // 5, so 1000005 kHz is sent.
                uint OscFreqkHz = (uint)(value + GetFrequencyCorrection_kHz((int)value));

                m_client.SetFrequency((ProtoMan.RTF.Synth)m_synth, OscFreqkHz); int t0 = Environment.TickCount;
                
                // Polls for lock for about 100 ms. The int subtraction stays correct even if
                // TickCount wraps.
                while ( Environment.TickCount - t0 < 100)
                    if (m_client.SynthPoll((ProtoMan.RTF.Synth)m_synth).Lock)
                        return;
                
                // Reached only when no poll in the window reported lock.
                throw new CoreException("Failed to lock synth " + (ProtoMan.RTF.Synth)m_synth + " @ " + OscFreqkHz + " kHz");
            }
        }
        
        public uint RxFrequency_kHz
        {
            get
            {
                return Info.RxFrequency_kHz;
            }
            set
            {
                // Goes through the Frequency_kHz setter, so correction and the lock check still
                // apply. With an offset of -10 kHz, 2400000 becomes 2399990 before correction.
                Frequency_kHz = (uint)(value + FrequencyOffset_kHz);
            }
        }
        public sbyte Power_dBm
        {
            set
            {
                ProtoMan.RTF.OutputPower power;
                // Only these four levels are accepted. Any other value throws before anything is
                // sent to the client.
                switch (value)
                {
                    case -4:
                        power = ProtoMan.RTF.OutputPower.Neg4;
                        break;
                    case -1:
                        power = ProtoMan.RTF.OutputPower.Neg1;
                        break;
                    case 2:
                        power = ProtoMan.RTF.OutputPower.Pos2;
                        break;
                    case 5:
                        power = ProtoMan.RTF.OutputPower.Pos5;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Unsupported output power (" + value + ")");
                }
                m_client.SetOutputPower((ProtoMan.RTF.Synth)m_synth, power);
            }
        }
        public int FrequencyOffset_kHz
        {
            get
            {
                if (m_synth == Type.LO)
                    return m_rtf.Configuration.Rx.LOFrequencyOffset_kHz;
                else
                    return m_rtf.Configuration.Rx.RLFrequencyOffset_kHz;
            }
        }
        public double ReferenceOscCorrection_PPM
        {
            get
            {
                if (m_synth == Type.LO)
                    return m_rtf.Calibration.LORefOscCorrection_ppm;
                else
                    return m_rtf.Calibration.RLRefOscCorrection_ppm;
            }
        }

        public int GetFrequencyCorrection_kHz(int freq_kHz)
        {
            // Only the ppm term is rounded. The filter offset is added afterwards and the sum is
            // truncated toward zero, so 0 + 2.7 gives 2.
            return (int)(Math.Round(freq_kHz * ReferenceOscCorrection_PPM / 1000000.0)
                 + GetFilterOffsetCorrectionFactor);
        }

        public double GetFilterOffsetCorrectionFactor
        {
            get
            {
                // RL, and LO without a calibrated filter offset, get no filter correction.
                if (m_synth != Type.LO)
                    return 0d;
                if (m_rtf.Calibration.FilterOffset_Khz == null)
                    return 0d;
                return m_rtf.Calibration.FilterOffset_Khz.Value;
            }
        }

        public SynthMode Mode
        {
            set
            {
                m_client.SetMode((ProtoMan.RTF.Synth)m_synth, (ProtoMan.RTF.SynthMode)value);
            }
        }
    }
}
