/*
 * Holds one sweep step's settings: settle time, timeout, averaging, a power-check flag and
 * per-synthesizer frequencies.
 */
using System.Collections.Generic;
using Gardezo.IqaCore;

namespace Gardezo.IqaCore.Sweeping
{
    internal class SweepPoint
    {
        public uint SettleTime;
        public uint Timeout;
        public ushort Averaging;
        public bool PowerCheck;
        public Dictionary<SynthId, double> Frequency_kHz = new Dictionary<SynthId, double>();
    }
}
