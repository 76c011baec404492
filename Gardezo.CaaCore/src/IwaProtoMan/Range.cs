namespace Gardezo.CaaCore.IwaProtoMan
{
    /// <summary>
    /// A 20-byte frequency span in Hz: 64-bit start and stop, then a 32-bit step.
    /// </summary>
    public class Range
    {
        public ulong Start;
        public ulong Stop;
        public uint Step;

        internal Range Read(Core _Core)
        {
            Start = _Core.ReadUInt64(); //4	8	0	0	Hz
            Stop = _Core.ReadUInt64(); //5	8	8	8	Hz
            Step = _Core.ReadUInt32(); //6	4	16	10	Hz
            //totalling 20 bytes
            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteUInt64(Start); //4	8	0	0	Hz
            _Core.WriteUInt64(Stop); //5	8	8	8	Hz
            _Core.WriteUInt32(Step); //6	4	16	10	Hz

            //totalling 20 bytes
        }
    }
}
