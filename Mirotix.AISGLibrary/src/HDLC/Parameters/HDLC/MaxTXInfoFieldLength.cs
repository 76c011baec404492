#region Usings
using System;
using Mirotix.AISG.Library.HDLC.Parameters.HDLC;
using Mirotix.AISG.Library.Internal.Utilities;
#endregion Usings

namespace Mirotix.AISG.Library.HDLC.Parameters.HDLC
{
    /// <summary>
    /// Class for for variable I-Field Maximum Transmit Size
    /// </summary>
    public class MaxTXInfoFieldLength : HDLCParameterBase
    {
        #region Fields

        /// <summary>
        /// The maximum transmit length value
        /// </summary>
        private uint _Value;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Creates a new instance of the MaxTXInfoFieldLength class
        /// </summary>
        public MaxTXInfoFieldLength()
            : base(HDLCParameter.MaxTXIFieldLength)
        {
        }

        /// <summary>
        /// Creates a new instance of the MaxTXInfoFieldLength class
        /// </summary>
        /// <param name="length">The length the to use</param>
        public MaxTXInfoFieldLength(uint length)
            : base(HDLCParameter.MaxTXIFieldLength)
        {
            // The value is stored as given; its byte width is only chosen when RawData is read for
            // writing.
            _Value = length;
        }

        /// <summary>
        /// Creates a new instance of the MaxTXInfoFieldLength class by decoding the supplied data
        /// </summary>
        /// <param name="rawData">The data to decode</param>
        internal MaxTXInfoFieldLength(byte[] rawData)
            : base(HDLCParameter.MaxTXIFieldLength)
        {
            // Decoding goes through the RawData setter, so malformed data gives zero, not an
            // exception.
            RawData = rawData;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The maximum transmit length value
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
            // The encoded width depends on the value: 128 encodes as one byte, 1024 as two.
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
            return "MaxTXInfoFieldLength=" + _Value;
        }

        #endregion Methods
    }
}
