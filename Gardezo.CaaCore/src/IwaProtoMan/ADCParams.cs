/*
 * Holds two one-byte ADC settings and moves them to and from a Core stream, with Read and Write
 * visiting AverageFactor then DelaySamples in the same order.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class ADCParams
    {
        public byte AverageFactor;
        public byte DelaySamples;

        internal ADCParams Read(Core _Core)
        {
            AverageFactor = _Core.ReadByte(); //4	1	0	0	
            DelaySamples = _Core.ReadByte(); //5	1	1	1	
                                             //totalling 2 bytes
            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteByte(AverageFactor); //4	1	0	0	
            _Core.WriteByte(DelaySamples); //5	1	1	1	
                                           //totalling 2 bytes
        }
    }
}
