#region Usings
using System;
using Mirotix.AISG.Library.HDLC.Parameters;
using Mirotix.AISG.Library.Internal.Utilities;
#endregion Usings

namespace Mirotix.AISG.Library.HDLC.Parameters.HDLC
{
    /// <summary>
    /// Class to provided assorted properties and methods for a HDLC Parameters as defined in
    /// HDLC_parameters_negotiation.doc used by a control unit to request/negotiate variations to the
    /// protocol
    /// </summary>
    public abstract class HDLCParameterBase : ParameterBase
    {
        #region Constructors

        /// <summary>
        /// Creates a new instance of the HDLCParameterBase class with the specified Paramer ID
        /// used to describe the parameter
        /// </summary>
        /// <param name="id">The Id for the parameter</param>
        protected HDLCParameterBase(HDLCParameter id)
        {
            _ID = id;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The ID used to describe the parameter in a message
        /// </summary>
        public override byte ID
        {
            // The enum value is the wire ID, so the enum values must match the parameter IDs the
            // parser switches on.
            get { return (byte)_ID; }
        }

        #endregion Properties

        #region Enumerations

        /// <summary>
        /// Type of the Encapsulated HDLC Sub-Parameter
        /// </summary>
        public enum HDLCParameter : byte
        {
            /// <summary>
            /// I-Field Maximum Transmit Size
            /// </summary>
            MaxTXIFieldLength = 0x05, 

            /// <summary>
            /// I-Field Maximum Receive Size
            /// </summary>
            MaxRXIFieldLength = 0x06, 

            /// <summary>
            /// Transmit Windows Size
            /// </summary>
            TXWindowSize = 0x07, 

            /// <summary>
            /// Receive Window Size
            /// </summary>
            RXWindowSize = 0x08,
        }

        #endregion Enumerations
       
        #region Fields

        /// <summary>
        /// The type of the parameter
        /// </summary>
        private HDLCParameter _ID;

        #endregion Fields
    }
}
