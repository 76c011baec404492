/*
 * Holds signed transmit-power limits, the values set within them and a path gain, and serialises
 * the five 16-bit values to and from a Core stream in one fixed order.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class BtLeTxPowerData
    {
        /// <summary>
        /// These fields are signed, so negative readings pass through Read and Write unchanged;
        /// nothing here checks that a Min value is not above its Max.
        /// </summary>
        public short SupportedMin_ddBm;
        public short SupportedMax_ddBm;
        public short SetMin_ddBm;
        public short SetMax_ddBm;
        public short RfPathGain_ddB;

        internal BtLeTxPowerData Read(Core _Core)
        {
            SupportedMin_ddBm = _Core.ReadInt16(); //4	2	0	0	
            SupportedMax_ddBm = _Core.ReadInt16(); //5	2	2	2	
            SetMin_ddBm = _Core.ReadInt16(); //6	2	4	4	
            SetMax_ddBm = _Core.ReadInt16(); //7	2	6	6	
            RfPathGain_ddB = _Core.ReadInt16(); //8	2	8	8	
            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteInt16(SupportedMin_ddBm); //4	2	0	0	
            _Core.WriteInt16(SupportedMax_ddBm); //5	2	2	2	
            _Core.WriteInt16(SetMin_ddBm); //6	2	4	4	
            _Core.WriteInt16(SetMax_ddBm); //7	2	6	6	
            _Core.WriteInt16(RfPathGain_ddB); //8	2	8	8	
        }
    }
}
