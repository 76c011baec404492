/*
 * Holds one HDLC parameter as an unsigned value, stored in one, two or four big-endian bytes in
 * the frame.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.Hdlc
{
    public class RXWindowSize : HDLCParameterBase
    {
        public RXWindowSize()
            : base(HDLCParameter.RXWindowSize)
        {
        }

        public RXWindowSize(uint size)
            : base(HDLCParameter.RXWindowSize)
        {
            _Value = size;
        }

        internal RXWindowSize(byte[] rawData)
            : base(HDLCParameter.RXWindowSize)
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
                // Accepts zero to four bytes read big-endian, so {0x00, 0x07} gives 7; anything
                // else gives 0.
                if (value != null && value.Length <= 4)
                {
                    _Value = UIntFromBytes(value);
                }
            }
        }

        public override string ToString()
        {
            return "RXWindowSize=" + _Value.ToString();
        }
    }
}
