/*
 * Reads one HDLC parameter group from a stream positioned at its group identifier and turns each
 * known entry into a typed parameter object. The group starts with the identifier 0x80 and a
 * length byte, followed by id-length-data triples. Unknown ids are logged together with their data
 * and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Gardezo.AisgLibrary.Hdlc.Parameters.Hdlc
{
    class HDLCParameterParser
    {
        public const byte HDLC_GROUP_IDENTIFIER = 0x80;

        public byte GroupIdentifier
        {
            get { return HDLC_GROUP_IDENTIFIER; }
        }

        public static ParameterBase[] Parse(DateTime frameReceived, Stream parameterData, AISGLog theLog)
        {
            // The identifier byte is consumed even when it doesn't match, so callers that try
            // another parser must seek back first.
            if ((byte)parameterData.ReadByte() == HDLC_GROUP_IDENTIFIER)
            {
                List<HDLCParameterBase> parameters = new List<HDLCParameterBase>();
                int lengthRemaining = parameterData.ReadByte();

                // A group length larger than what is left in the stream rejects the whole group.
                if (lengthRemaining > (parameterData.Length - parameterData.Position ))
                {
                    theLog.LogErrorMessage(DateTime.Now, "Invalid HDLC Group Length", "The length specified in the GL field of the HDLC parameter subfield is larger than the available frame data", null );
                    return null;
                }

                // Example: GL=7 holding id 5 with length 3 and then id 7 with length 0. After the
                // first entry 7-2-3 leaves 2; after the second 2-2-0 leaves 0, and the loop ends.
                while (lengthRemaining > 0)
                {
                    byte parameterID = (byte)parameterData.ReadByte();
                    byte parameterLength = (byte)parameterData.ReadByte();
                    lengthRemaining -= 2;

                    if (parameterLength > lengthRemaining)
                    {
                        theLog.LogErrorMessage(DateTime.Now, "Invalid HDLC Parameter Length", String.Format("The length specified for the parameter id 0x{0:X2} is {1}, but there are {2} bytes left in the parameter field.", parameterID, parameterLength, lengthRemaining ), null);
                    }

                    byte[] data = new byte[parameterLength];
                    parameterData.Read(data, 0, parameterLength);
                    lengthRemaining -= parameterLength;

                    // The raw bytes are handed to the matching internal constructor, which decodes
                    // them big-endian.
                    switch (parameterID)
                    {
                        case (byte)HDLCParameterBase.HDLCParameter.MaxTXIFieldLength:
                            parameters.Add(new MaxTXInfoFieldLength(data));
                            break;
                        case (byte)HDLCParameterBase.HDLCParameter.MaxRXIFieldLength:
                            parameters.Add(new MaxRXInfoFieldLength(data));
                            break;
                        case (byte)HDLCParameterBase.HDLCParameter.TXWindowSize:
                            parameters.Add(new TXWindowSize(data));
                            break;
                        case (byte)HDLCParameterBase.HDLCParameter.RXWindowSize:
                            parameters.Add(new RXWindowSize(data));
                            break;
                        default:
                            theLog.LogErrorMessage(DateTime.Now, "Unknown HDLC Parameter", String.Format("A HDLC parameter id of 0x{0:X2}, length {1} was ignored. Data from parameter supplied.", parameterID, parameterLength), data);
                            break;
                    }
                }

                // An empty result returns null, just as a wrong group identifier does, so the
                // caller can't tell the two apart.
                if (parameters.Count > 0)
                {
                    return parameters.ToArray();
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
    }
}
