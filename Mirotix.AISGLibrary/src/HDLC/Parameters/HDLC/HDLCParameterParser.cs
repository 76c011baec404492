using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mirotix.AISG.Library.HDLC.Parameters.HDLC
{
    /// <summary>
    /// Class for parsing HDLC parameter sets out of an IField Parameterised Content field as defined in
    /// HDLC_parameters_negotiation.doc
    /// </summary>
    internal class HDLCParameterParser
    {
        #region Constants

        /// <summary>
        /// Group ID as specified in Specification of the physical and link layers of the RETSBUS standard, Section 2.4.1"
        /// </summary>
        public const byte HDLC_GROUP_IDENTIFIER = 0x80;

        #endregion Constants      

        #region Properties

        /// <summary>
        /// The prefix for all parmeter sets of the HDLC type
        /// </summary>
        public byte GroupIdentifier
        {
            get { return HDLC_GROUP_IDENTIFIER; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Parses HDLC parameter sets out of a byte stream into a List of HDLCParameterBase objects
        /// </summary>
        /// <param name="frameReceived">The time the frame was received</param>
        /// <param name="parameterData">The IField Parameters to parse</param>
        /// <param name="theLog">The log to output erros to</param>
        /// <returns>The individual parameters, or null if the parameter group was not understood</returns>
        public static ParameterBase[] Parse(DateTime frameReceived, Stream parameterData, AISGLog theLog)
        {
            List<HDLCParameterBase> hdlcParameters = new List<HDLCParameterBase>();
            /* Check if the parameter data is for us. */
            if ((byte)parameterData.ReadByte() == HDLC_GROUP_IDENTIFIER)
            {
                int hdlcGroupLength = parameterData.ReadByte();

                // The group length is checked against the whole stream's remaining bytes, not just
                // this group's.
                if (hdlcGroupLength > (parameterData.Length - parameterData.Position))
                {
                    theLog.LogErrorMessage(DateTime.Now, "Invalid HDLC Group Length", "The length specified in the GL field of the HDLC parameter subfield is larger than the available frame data", null);
                    return null;
                }

                // Each loop iteration consumes the two header bytes and the parameter data, and
                // the count goes down by the same amounts.
                while (hdlcGroupLength > 0)
                {
                    /* Read a parameter from the ds */
                    byte pid = (byte)parameterData.ReadByte();
                    byte pdl = (byte)parameterData.ReadByte();
                    hdlcGroupLength -= 2;

                    // An overlong parameter length is logged but still read, and the group length
                    // then goes negative, which ends the loop.
                    if (pdl > hdlcGroupLength)
                    {
                        theLog.LogErrorMessage(DateTime.Now, "Invalid HDLC Parameter Length", string.Format("The length specified for the parameter id 0x{0:X2} is {1}, but there are {2} bytes left in the parameter field.", pid, pdl, hdlcGroupLength), null);
                    }

                    /* Read the remaining bytes (PDL in size) and make our parameter */
                    byte[] parameterContent = new byte[pdl];
                    // The Read result is not checked, so a short stream leaves trailing zero bytes
                    // in parameterContent.
                    parameterData.Read(parameterContent, 0, pdl);
                    hdlcGroupLength -= pdl;

                    // These IDs match the HDLCParameter enum values: 0x05 TX size, 0x06 RX size,
                    // 0x07 TX window, 0x08 RX window.
                    switch (pid)
                    {
                        case 0x05:
                            {
                                hdlcParameters.Add(new MaxTXInfoFieldLength(parameterContent));
                                break;
                            }
                        case 0x06:
                            {
                                hdlcParameters.Add(new MaxRXInfoFieldLength(parameterContent));
                                break;
                            }
                        case 0x07:
                            {
                                hdlcParameters.Add(new TXWindowSize(parameterContent));
                                break;
                            }
                        case 0x08:
                            {
                                hdlcParameters.Add(new RXWindowSize(parameterContent));
                                break;
                            }
                        default:
                            {
                                // Unknown IDs are logged and skipped; their length has already
                                // been consumed, so parsing continues with the next parameter.
                                theLog.LogErrorMessage(DateTime.Now, "Unknown HDLC Parameter", string.Format("A HDLC parameter id of 0x{0:X2}, length {1} was ignored. Data from parameter supplied.", pid, pdl), parameterContent);
                                break;
                            }
                    }
                }

                // A group with no recognised parameters returns null, which ParameterSet treats as
                // not an HDLC group and tries the next parser.
                if (hdlcParameters.Count > 0) { return hdlcParameters.ToArray(); }
                else { return null; }
            }
            else
            {
                return null;
            }
        }
        #endregion Methods
    }
}
