/*
 * Holds one HDLC parameter as an unsigned value, stored in one, two or four big-endian bytes in
 * the frame.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.Hdlc
{
    public class MaxRXInfoFieldLength : HDLCParameterBase
    {
        public MaxRXInfoFieldLength()
            : base(HDLCParameter.MaxRXIFieldLength)
        {
        }
        public MaxRXInfoFieldLength(uint length)
            : base(HDLCParameter.MaxRXIFieldLength)
        {
            _Value = length;
        }

        internal MaxRXInfoFieldLength(byte[] rawData)
            : base(HDLCParameter.MaxRXIFieldLength)
        {
            this.RawData = rawData;
        }
        private uint _Value;

        public uint Value { get { return _Value; } set { _Value = value; } }
        internal override byte[] RawData
        {
            get
            {
                return BytesFromUInt(_Value);
            }
            set
            {
                _Value = 0;
                // Up to four bytes are read big-endian, so {0x01, 0x00} gives 256 and an empty
                // array gives 0; null or longer input leaves 0.
                if (value != null && value.Length <= 4)
                {
                    _Value = UIntFromBytes(value);
                }
            }
        }

        public override string ToString()
        {
            return "MaxRXInfoFieldLength=" + _Value.ToString();
        }
    }
}
