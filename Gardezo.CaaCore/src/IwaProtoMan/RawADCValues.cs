namespace Gardezo.CaaCore.IwaProtoMan
{
    /// <summary>
    /// ADC snapshot of 17 bytes: four 16-bit readings, four channel bytes, a count and a sample
    /// number.
    /// </summary>
    public class RawADCValues
    {
        public readonly ushort[] Values = new ushort[4];
        public readonly ADC_Channel[] ValuesUpdatedChannelList = new ADC_Channel[4];
        public byte ValuesUpdatedChannelListCount;
        public uint SampleNumber;

        internal RawADCValues Read(Core _Core)
        {
            for (int i = 0; i < 4; i++)
            {
                Values[i] = _Core.ReadUInt16(); //4	8	0	0	Pioneer-defined array
            }
            // All four channel slots are always transferred; only the first
            // ValuesUpdatedChannelListCount of them are meant to be read as valid.
            for (int i = 0; i < 4; i++)
            {
                ValuesUpdatedChannelList[i] = (ADC_Channel)_Core.ReadByte(); //5	4	8	8	_Core._ADC_Channel_t Pioneer-defined array
            }
            ValuesUpdatedChannelListCount = _Core.ReadByte(); //6	1	12	C	_Core._ADC_Channel_t Count of valid entries in ValuesUpdatedChannelList
            SampleNumber = _Core.ReadUInt32(); //7	4	13	D	Sample number associated with Values
            //totalling 17 bytes
            return this;
        }
        internal void Write(Core _Core)
        {
            for (int i = 0; i < 4; i++)
            {
                _Core.WriteUInt16(Values[i]); //4	8	0	0	Pioneer-defined array
            }
            for (int i = 0; i < 4; i++)
            {
                _Core.WriteByte((byte)ValuesUpdatedChannelList[i]); //5	4	8	8	_Core._ADC_Channel_t Pioneer-defined array
            }
            _Core.WriteByte(ValuesUpdatedChannelListCount); //6	1	12	C	_Core._ADC_Channel_t Count of valid entries in ValuesUpdatedChannelList
            _Core.WriteUInt32(SampleNumber); //7	4	13	D	Sample number associated with Values
                                             //totalling 17 bytes
        }
    }
}
