using System;
using Mirotix.AISG.Library.HDLC.Parameters.HDLC;
using Mirotix.AISG.Library.Internal.Utilities;

namespace Mirotix.AISG.Library.HDLC.Parameters.HDLC
{
    /// <summary>
    /// Class for for variable TX Window Size
    /// </summary>
    public class TXWindowSize : HDLCParameterBase
    {
        #region Fields

        /// <summary>
        /// The transmit window size value
        /// </summary>
        private uint _Value;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Creates a new instance of the TXWindowSize class
        /// </summary>
        public TXWindowSize()
            : base(HDLCParameter.TXWindowSize)
        {
        }

        /// <summary>
        /// Creates a new instance of the TXWindowSize class
        /// </summary>
        /// <param name="size">The size the to use</param>
        public TXWindowSize(uint size)
            : base(HDLCParameter.TXWindowSize)
        {
            _Value = size;
        }

        /// <summary>
        /// Creates a new instance of the TXWindowSize class by decoding the supplied data
        /// </summary>
        /// <param name="rawData">The data to decode</param>
        internal TXWindowSize(byte[] rawData)
            : base(HDLCParameter.TXWindowSize)
        {
            // Decoding goes through the RawData setter, so malformed data gives zero, not an
            // exception.
            RawData = rawData;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The transmit window size value
        /// </summary>
        public uint Value
        {
            get { return _Value; }
            set { _Value = value; }
        }

        /// <summary>
        /// The raw data to write in the ID field
        /// </summary>
        internal override byte[] RawData
        {
            // A window of 7 encodes as the single byte 0x07.
            get { return BytesFromUInt(_Value); }
            set
            {
                // Null or longer-than-four-byte data yields a value of zero, not an error.
                _Value = 0;
                if (value != null && value.Length <= 4)
                {
                    _Value = UIntFromBytes(value);
                }
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Gets a string representation of this parameter
        /// </summary>
        /// <returns>Object's string repesentation</returns>
        public override string ToString()
        {
            return "TXWindowSize=" + _Value;
        }

        #endregion Methods       
    }
}
