using System;
using Mirotix.AISG.Library.HDLC.Parameters;

namespace Mirotix.AISG.Library.HDLC.Parameters.AISGUser
{
    /// <summary>
    /// Base class for all user parameters
    /// </summary>
    public abstract class AISGUserParameterBase : ParameterBase
    {
        #region Constructors
        /// <summary>
        ///  Creates a new instance of the AISGUserParameterBase class with the specified Parameter ID used to describe the parameter
        /// </summary>
        /// <param name="id">The Parameter ID to use</param>
        protected AISGUserParameterBase(AISGUserParameter id)
        {
            // The ID is fixed by the subclass at construction; ID returns the enum value as the
            // wire byte.
            _ID = id;
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// The ID used to describe the parameter in a message
        /// </summary>
        public override byte ID
        {
            // The cast to byte gives the wire ID; the enum values are not in numeric order, and
            // 0x09 and 0x14 both denote protocol version for different protocol versions.
            get { return (byte)_ID; }
        }
        #endregion Properties

        #region Enumerations
        /// <summary>
        /// Type of the Encapsulated AISG User Sub-Parameter
        /// </summary>
        public enum AISGUserParameter : byte
        {
            /// <summary>
            /// The Unique Identifier Bytes
            /// </summary>
            UniqueIdentifier = 0x01,

            /// <summary>
            /// The Node Address
            /// </summary>
            NodeAddress = 0x02,

            /// <summary>
            /// Device Scan Bit Mask
            /// </summary>
            DeviceScanBitMask = 0x03,

            /// <summary>
            /// Device Type
            /// </summary>
            DeviceType = 0x04,

            /// <summary>
            /// Protocol Version (AISG 1.1)
            /// </summary>
            AISG11ProtocolVersion = 0x09,

            /// <summary>
            /// 3GPP Rel ID (AISG 2.0)
            /// </summary>
            AISG203GPPReleaseID = 0x05,

            /// <summary>
            /// Vendor Code (AISG 2.0)
            /// </summary>
            AISG20VendorCode = 0x06,

            /// <summary>
            /// Vendor-Specific reset (AISG 2.0)
            /// </summary>
            AISG20ResetDeviceCommand = 0x07,

            /// <summary>
            /// Protocol Version (AISG 2.0)
            /// </summary>
            AISG20ProtocolVersion = 0x14,

            /// <summary>
            /// Type of Device according to AISG 2.0 TS
            /// </summary>
            AISG20DeviceTypeSubstance = 0x15
        }
        #endregion Enumerations

        #region Fields
        /// <summary>
        /// The ID of this parameter
        /// </summary>
        private AISGUserParameter _ID;
        #endregion Fields
    }
}
