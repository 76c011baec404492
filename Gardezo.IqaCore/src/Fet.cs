/*
 * Gives read access to one FET's VGS and two IDS readings, taken from the FetInfo held in m_info
 * and widened from ushort to double. Every reading first checks m_exception and throws it instead
 * of reading m_info. A new Fet starts with no info and a ConnectionException, so its readings
 * throw while that exception stays set.
 */
#nullable enable

using System;
using NLog;

namespace Gardezo.IqaCore
{
    public class Fet
    {
        public FETID ID { get { return m_id; } }

        public double VGS_mV
        {
            get
            {
                if(m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.VGS_mV;
            }
        }

        public double IDS1_mA
        {
            get
            {
                if(m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.IDS1_mA;
            }
        }

        public double IDS2_mA
        {
            get
            {
                if(m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.IDS2_mA;
            }
        }

        readonly FETID m_id;
        internal FetInfo? m_info;
        internal Exception? m_exception;

        internal Fet(FETID id, Platform.Pim.TransmitterID transmitterID)
        {
            m_id = id;
            m_info = null;
            m_exception = new Platform.ConnectionException("Connection closed");
        }
    }
}
