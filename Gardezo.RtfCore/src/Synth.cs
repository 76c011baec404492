/*
 * Controls one synthesizer on the RTF through the protocol client. Setting Frequency_kHz stores
 * the requested value, then adds a correction from the reference oscillator ppm and, for the LO
 * only, the filter offset. It sends the result and polls until the synth reports lock. The Rx
 * offsets and ppm values are read from the owning RTF's configuration and calibration on every
 * access. LO uses its own values, and every other type uses the RL ones.
 */
using System;
using System.Threading;
using Gardezo.RtfCore.Protoman.Rtf;

namespace Gardezo.RtfCore
{
    using Gardezo.RTFCore;

    public class Synth
    {
        internal Synth(RTF rtf, Client client, Synth.Type synth)
        {
            m_rtf = rtf;
            m_client = client;
            m_synth = synth;
        }
        public SynthInfo Info
        {
            get
            {
                return new SynthInfo(this, m_client.SynthPoll((Protoman.Rtf.Synth)m_synth));
            }
        }
        public UInt32 Frequency_kHz
        {
            get 
            {
                return m_frequency_kHz; 
            }
            set
            {
                m_frequency_kHz = value;
                // Example: 2,000,000 kHz with 1.5 ppm and a filter offset of 10 sends 2,000,013
                // kHz.
                UInt32 freq_kHz = (UInt32)(value + GetFrequencyCorrection_kHz((int)value));
                m_client.SetFrequency((Protoman.Rtf.Synth)m_synth, freq_kHz);

                int t = Environment.TickCount;
                // Busy-polls for lock for up to 100 ms without sleeping; the int subtraction keeps
                // working when TickCount wraps.
                while (Environment.TickCount - t < 100)
                {
                    if (m_client.SynthPoll((Protoman.Rtf.Synth)m_synth).Lock)
                    {
                        return;
                    }
                }
                // m_frequency_kHz has already been updated, so the getter returns the requested
                // value even when this is thrown.
                throw new CoreException(
                    "Failed to lock synth " +
                    ((Protoman.Rtf.Synth)m_synth).ToString() +
                    " @ " + freq_kHz.ToString() + " kHz");
            }
        }
        /// <summary>
        /// Updates the cached value only, without sending anything to the device or waiting for
        /// lock.
        /// </summary>
        internal void StoreFrequency(UInt32 frequency_kHz)
        {
            m_frequency_kHz = frequency_kHz;
        }
        /// <summary>
        /// Provides access to the synth Rx frequency.  
        /// </summary>  
        public UInt32 RxFrequency_kHz
        {
            get
            {
                // With Frequency_kHz at 1000 and an offset of 200, Rx reads 800; setting Rx to 800
                // sets Frequency_kHz to 1000.
                return (UInt32)(Frequency_kHz - FrequencyOffset_kHz);
            }
            set
            {
                Frequency_kHz = (UInt32)(value + FrequencyOffset_kHz);
            }
        }
        public sbyte Power_dBm
        {
            set
            {
                OutputPower power;
                // Only the four levels the protocol enum offers are accepted; SynthInfo maps them
                // back to dBm.
                switch (value)
                {
                    case -4: power = OutputPower.Neg4; break;
                    case -1: power = OutputPower.Neg1; break;
                    case 2: power = OutputPower.Pos2; break;
                    case 5: power = OutputPower.Pos5; break;
                    default: throw new ArgumentOutOfRangeException(
                        "Unsupported output power (" + value.ToString() + ")");
                }
                m_client.SetOutputPower((Protoman.Rtf.Synth)m_synth, power);
            }
        }
        public int FrequencyOffset_kHz
        {
            get
            {
                if (m_synth == Synth.Type.LO)
                {
                    return m_rtf.Configuration.Rx.LOFrequencyOffset_kHz;
                }
                return m_rtf.Configuration.Rx.RLFrequencyOffset_kHz;
            }
        }
        public double ReferenceOscCorrection_PPM
        {
            get
            {
                if (m_synth == Synth.Type.LO)
                {
                    return m_rtf.Calibration.LORefOscCorrection_ppm;
                }
                return m_rtf.Calibration.RLRefOscCorrection_ppm;
            }
        }
        public int GetFrequencyCorrection_kHz(int freq_kHz)
        {
            // Math.Round applies to the ppm term alone. The filter offset added to it is a double,
            // and the int cast truncates the sum toward zero, so 3 + 0.7 gives 3.
            return (int)(Math.Round(freq_kHz * ReferenceOscCorrection_PPM / 1000000) + GetFilterOffsetCorrectionFactor);
        }
        public double GetFilterOffsetCorrectionFactor
        {
            get
            {
                if (m_synth == Synth.Type.LO)
                {
                    return m_rtf.Calibration.FilterOffset_kHz;
                }
                return 0;
            }
        }
        public SynthMode Mode
        {
            set
            {
                m_client.SetMode((Protoman.Rtf.Synth)m_synth, (Protoman.Rtf.SynthMode)value);
            }
        }
        public enum Type : byte
        {
            LO = 0x00,
            RL = 0x01,
            LOBias = 0x02
        }
        private RTF m_rtf;
        private Protoman.Rtf.Client m_client;
        private Synth.Type m_synth;
        private UInt32 m_frequency_kHz;
    }
}
