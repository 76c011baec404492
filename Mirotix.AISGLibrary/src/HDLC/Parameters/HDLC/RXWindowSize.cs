#region Usings
using System;
using Mirotix.AISG.Library.HDLC.Parameters.HDLC;
using Mirotix.AISG.Library.Internal.Utilities;
#endregion Usings

namespace Mirotix.AISG.Library.HDLC.Parameters.HDLC
{
    /// <summary>
    /// Class for for variable RX Window Size
    /// </summary>
    public class RXWindowSize : HDLCParameterBase
    {
        #region Fields

        /// <summary>
        /// The receive window size value
        /// </summary>
        private uint _Value;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Creates a new instance of the RXWindowSize class
        /// </summary>
        public RXWindowSize()
            : base(HDLCParameter.RXWindowSize)
        {
        }

        /// <summary>
        /// Creates a new instance of the RXWindowSize class
        /// </summary>
        /// <param name="size">The size the to use</param>
        public RXWindowSize(uint size)
            : base(HDLCParameter.RXWindowSize)
        {
            _Value = size;
        }

        /// <summary>
        /// Creates a new instance of the RXWindowSize class by decoding the supplied data
        /// </summary>
        /// <param name="rawData">The data to decode</param>
        internal RXWindowSize(byte[] rawData)
            : base(HDLCParameter.RXWindowSize)
        {
            // Decoding goes through the RawData setter, so malformed data gives zero, not an
            // exception.
            RawData = rawData;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The receive window size value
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
            return "RXWindowSize=" + _Value;
        }

        #endregion Methods        
    }
}
