/*
 * Holds settings for one sweep point: settle time, timeout, averaging, power check and synthesizer
 * frequencies.
 */
using System.Collections.Generic;

namespace Mirotix.IQACore.Sweeping
{
    internal class SweepPoint
    {
        public uint SettleTime;
        public uint Timeout;
        public Dictionary<SynthID, double> Frequency_kHz = new Dictionary<SynthID, double>();
        public ushort Averaging;
        public bool PowerCheck;
    }
}
