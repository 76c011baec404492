/*
 * Holds one HDLC parameter as an unsigned value, stored in one, two or four big-endian bytes in
 * the frame.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters.Hdlc
{
    public class TXWindowSize : HDLCParameterBase
    {
        public TXWindowSize()
            : base(HDLCParameter.TXWindowSize)
        {
        }
        public TXWindowSize(uint size)
            : base(HDLCParameter.TXWindowSize)
        {
            _Value = size;
        }

        internal TXWindowSize(byte[] rawData)
            : base(HDLCParameter.TXWindowSize)
        {
            this.RawData = rawData;
        }
        private uint _Value;

        public uint Value { get { return _Value; } set { _Value = value; } }
        internal override byte[] RawData
        {
            get
            {
                // Example: a value of 1 is written as the single byte {0x01}.
                return BytesFromUInt(_Value);
            }
            set
            {
                _Value = 0;
                // Accepts zero to four bytes read big-endian; null or longer input gives 0.
                if (value != null && value.Length <= 4)
                {
                    _Value = UIntFromBytes(value);
                }
            }
        }

        public override string ToString()
        {
            return "TXWindowSize=" + _Value.ToString();
        }
    }
}
