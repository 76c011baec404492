/*
 * Reports one measured point of a PimSweep. The base class carries the sweep number, progress, rx
 * frequency and powers, and this class adds the tx power and frequency per transmitter. The
 * failure constructor stores only the exception, which the tx getters then rethrow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Gardezo.Platform.Pim
{
    public class PimSweepEventArgs : RxSweepEventArgs
    {
        public PimSweepEventArgs(
            int sweepNumber, double progress, bool finished,
            double rxFreq_kHz, double rxPower_dBm, double rxRawPower,
            Dictionary<TransmitterID, double> txPower_dBm, Dictionary<TransmitterID, double> txFreq_kHz) :
            base(sweepNumber, progress, finished, rxFreq_kHz, rxPower_dBm, rxRawPower)
        {
            // These wrap the caller's dictionaries rather than copying them; a null dictionary
            // throws ArgumentNullException.
            m_txPower_dBm = new ReadOnlyDictionary<TransmitterID, double>(txPower_dBm);
            m_txFreq_kHz = new ReadOnlyDictionary<TransmitterID, double>(txFreq_kHz);
        }

        public PimSweepEventArgs(int sweepNumber, Exception exception)
            : base(sweepNumber, exception)
        {
        }

        private ReadOnlyDictionary<TransmitterID, double> m_txPower_dBm;
        public ReadOnlyDictionary<TransmitterID, double> TxPower_dBm
        {
            get
            {
                // m_exception is set through the base failure constructor, and in that case both
                // dictionaries stay null, so the getter throws instead of returning null.
                if (m_exception != null)
                {
                    throw m_exception;
                }

                return m_txPower_dBm;
            }
        }

        private ReadOnlyDictionary<TransmitterID, double> m_txFreq_kHz;
        public ReadOnlyDictionary<TransmitterID, double> TxFrequency_kHz
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }

                return m_txFreq_kHz;
            }
        }

        public override string ToString()
        {
            if (m_exception != null)
            {
                return $"PimSweepEventArgs(Exception:{m_exception})";
            }

            // Both dictionaries need Tx1 and Tx2 keys; a missing key throws KeyNotFoundException.
            return $"PimSweepEventArgs(SweepNumber:{SweepNumber}, RxFreq_kHz:{RxFrequency_kHz}, RxPower_dBm:{RxPower_dBm}, RxRawPower:{RxRawPower}, Tx1Freq_kHz:{m_txFreq_kHz[TransmitterID.Tx1]}, Tx1Power_dBm:{m_txPower_dBm[TransmitterID.Tx1]}, Tx2Freq_kHz:{m_txFreq_kHz[TransmitterID.Tx2]}, Tx2Power:{m_txPower_dBm[TransmitterID.Tx2]})";
        }
    }
}
