/*
 * Core event that reports one FET's readings. Its id is fixed at construction, and its VGS, IDS1
 * and IDS2 are unsigned 16-bit values that only code in this assembly can write. Fet reads these
 * values through its m_info field.
 */
#nullable enable

namespace Gardezo.IqaCore
{
    public class FetInfo : CoreEvent
    {
        public FETID ID { get { return m_id; } }

        public ushort VGS_mV
        {
            get
            {
                return m_vgs_mV;
            }
            internal set
            {
                m_vgs_mV = value;
            }
        }

        public ushort IDS1_mA
        {
            get
            {
                return m_ids1_mA;
            }
            internal set
            {
                m_ids1_mA = value;
            }
        }

        public ushort IDS2_mA
        {
            get
            {
                return m_ids2_mA;
            }
            internal set
            {
                m_ids2_mA = value;
            }
        }

        readonly FETID m_id;
        ushort m_vgs_mV;
        ushort m_ids1_mA;
        ushort m_ids2_mA;

        internal FetInfo(FETID id)
        {
            m_id = id;
        }
    }
}
