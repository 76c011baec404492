/*
 * Holds what is gathered for one sweep: its number, its DTPSweep, and two lists, receiver infos
 * and IQA power readings. Both lists start empty in the constructor and are filled by callers
 * through the list references the properties return.
 */
using System.Collections.Generic;

namespace Mirotix.IQACore.Sweeping
{
    internal class DTPSweepInfo : CoreEvent
    {
        public DTPSweepInfo(int sweepNumber, DTPSweep dtpSweep)
        {
            m_sweepNumber = sweepNumber;
            m_dtpSweep = dtpSweep;
            m_rtfInfos = new List<Gardezo.RtfCore.ReceiverInfo>();
            m_iqaPowers = new List<double>();
        }

        private int m_sweepNumber;
        public int SweepNumber { get { return m_sweepNumber; } }

        private DTPSweep m_dtpSweep;
        public DTPSweep DTPSweep { get { return m_dtpSweep; } }

        /// <summary>
        /// The property hands out this same list instance, so anything added through RTFInfos or
        /// IQAPowers is stored on this object.
        /// </summary>
        private List<Gardezo.RtfCore.ReceiverInfo> m_rtfInfos;
        public List<Gardezo.RtfCore.ReceiverInfo> RTFInfos { get { return m_rtfInfos; } }

        private List<double> m_iqaPowers;
        public List<double> IQAPowers { get { return m_iqaPowers; } }
    }
}
