using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mirotix.AISG.Library.HDLC.Frames;
using Mirotix.AISG.Library.HDLC.Parameters.AISGUser;
using Mirotix.AISG.Library.HDLC.Parameters.HDLC;

namespace Mirotix.AISG.Library.HDLC.Parameters
{
    /// <summary>
    /// Class for a set of parameters corresponded to group 128 parameters, as specified under
    /// RCU: HDLC-Parameters and in "AISG:RET Control Unit (RCU) Interface Control Specification,Version 2.00, §2.1."
    /// </summary>
    public class ParameterSet
    {
        #region Constants
        /// <summary>
        /// Group ID as specified in RCU: HDLC-Parameters (B_1_HDLC_Parameter_Negotiation_V1.0_m3_GT_103_05_1_3_!!..doc)
        /// </summary>
        public const byte FORMAT_IDENTIFIER = 0x81;
        #endregion Constants

        #region Data members
        /// <summary>
        /// The current ModeAndModulus
        /// </summary>
        public ModeAndModulus TheModeAndModulus;

        /// <summary>
        /// The current set of HDLC Parameters
        /// </summary>
        public List<HDLCParameterBase> TheHDLCParameters = new List<HDLCParameterBase>();

        /// <summary>
        /// The current set of AISG User Parameters
        /// </summary>
        public List<AISGUserParameterBase> TheAISGUserParameters = new List<AISGUserParameterBase>();
        #endregion Data members

        /// <summary>
        /// Creates a new instance of the ParameterSet clas
        /// </summary>
        internal ParameterSet()
        {
        }

        #region Methods
        /// <summary>
        /// Writes the full parameter set to the IField
        /// </summary>
        /// <param name="iField">The I-Field Content to write to.</param>
        internal void WriteToIField(IFieldContent iField)
        {
            // The format identifier appears once, ahead of every group in the field.
            iField.Write(FORMAT_IDENTIFIER);

            if (TheHDLCParameters != null && TheHDLCParameters.Count > 0)
            {
                WriteParameterSet(HDLCParameterParser.HDLC_GROUP_IDENTIFIER, TheHDLCParameters.ToArray(), iField);
            }

            if (TheModeAndModulus != null)
            {
                TheModeAndModulus.WriteToIField(iField);
            }

            if (TheAISGUserParameters != null && TheAISGUserParameters.Count > 0)
            {
                // The user parameter group identifier is written as a literal here, unlike the
                // HDLC group, which uses its named constant.
                WriteParameterSet(0xF0, TheAISGUserParameters.ToArray(), iField);
            }
        }

        /// <summary>
        /// Writes a parameter set to an IField Content
        /// </summary>
        /// <param name="groupID">The ID of the parameter group</param>
        /// <param name="parameters">The parameters to write</param>
        /// <param name="iField">The IField to write to</param>
        private static void WriteParameterSet(byte groupID, ParameterBase[] parameters, IFieldContent iField)
        {
            int groupLength = 0;

            foreach( ParameterBase p in parameters)
            {
                // Each parameter takes two header bytes (ID and length) plus its data; a 2-byte
                // value adds 4 to the group length.
                groupLength += p.RawData.Length + 2;
            }

            // The group length must fit in one byte, so at most 255 bytes of parameters per group.
            if (groupLength > 0xFF)
            {
                throw new Exception("Parameter Set too large");
            }

            iField.Write(groupID);
            iField.Write((byte)groupLength);

            foreach (ParameterBase p in parameters)
            {
                iField.Write(p.ID);
                byte[] data = p.RawData;
                // The data length is written as one byte; RawData from BytesFromUInt is never
                // longer than four.
                iField.Write((byte)data.Length);
                iField.Write(data);
            }
        }

        /// <summary>
        /// Decodes the raw data in an IField into a ParameterSet
        /// </summary>
        /// <param name="frameReceived">The time the frame was received</param>
        /// <param name="iField">The raw IField bytes</param>
        /// <param name="theLog">The log to output errors to</param>
        /// <returns>The partialy recreated ParameterSet, or NULL if an error occured in the parsing</returns>
        internal static ParameterSet Parse(DateTime frameReceived, byte[] iField, AISGLog theLog)
        {
            ParameterSet res = new ParameterSet();

            // Null or empty input returns an empty set, not null, despite the summary.
            if (iField != null && iField.Length > 0)
            {
                using (MemoryStream ds = new MemoryStream(iField))
                {
                    if (ds.ReadByte() == FORMAT_IDENTIFIER)
                    {
                        // Groups are tried in order: mode and modulus, then HDLC, then AISG user;
                        // each failed attempt seeks back to where the group starts.
                        while (ds.Position < ds.Length)
                        {
                            long startPostion = ds.Position;
                            ModeAndModulus modeAndModulus = ModeAndModulus.Parse(frameReceived, ds, theLog);

                            if (modeAndModulus != null)
                            {
                                // A later mode and modulus group replaces an earlier one;
                                // parameter lists accumulate across groups.
                                res.TheModeAndModulus = modeAndModulus;
                            }
                            else
                            {
                                ds.Seek(startPostion, SeekOrigin.Begin);

                                HDLCParameterBase[] hdlcParams = (HDLCParameterBase[])HDLCParameterParser.Parse(frameReceived, ds, theLog);

                                if (hdlcParams != null)
                                {
                                    foreach (HDLCParameterBase p in hdlcParams)
                                    {
                                        res.TheHDLCParameters.Add(p);
                                    }
                                }
                                else
                                {
                                    ds.Seek(startPostion, SeekOrigin.Begin);

                                    AISGUserParameterBase[] userParams = (AISGUserParameterBase[])AISGUserParameterParser.Parse(frameReceived, ds, theLog);

                                    if (userParams != null)
                                    {
                                        foreach (AISGUserParameterBase p in userParams)
                                        {
                                            res.TheAISGUserParameters.Add(p);
                                        }
                                    }
                                    else
                                    {
                                        /* No valid Parameter set determined */
                                        theLog.LogErrorMessage(frameReceived, "Unknown Parameter Set", "A Parameterised Information field was received with an invalid group identifier.", iField);
                                        // An unknown group stops parsing, since its length cannot
                                        // be trusted to skip it; parameters already read are kept.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A wrong format identifier returns an empty set after logging, not null.
                        theLog.LogErrorMessage(frameReceived, "Invalid I-Field", "A Parameterised Information field was received with an invalid format identifier.", iField);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns a string containing the ModeAndModulus, HDLC and AISGUser parameters as sub fields, surrounded by square brackets.
        /// </summary>
        /// <returns>Parameter Set as String.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (TheModeAndModulus != null)
            {
                sb.Append("ModeModulus[" + TheModeAndModulus.ToString() + "]");
            }

            if (TheHDLCParameters != null && TheHDLCParameters.Count > 0)
            {
                if (sb.Length > 0) sb.Append(" ");

                sb.Append("HDLC[");

                string[] hdlcPList = new string[TheHDLCParameters.Count];
                for (int i = 0; i < hdlcPList.Length; i++)
                {
                    hdlcPList[i] = TheHDLCParameters[i].ToString();
                }
                sb.Append(string.Join(", ", hdlcPList));
                sb.Append("]");
            }

            if (TheAISGUserParameters != null && TheAISGUserParameters.Count > 0)
            {
                if (sb.Length > 0) sb.Append(" ");

                sb.Append("AISG[");

                string[] userPList = new string[TheAISGUserParameters.Count];
                for (int i = 0; i < userPList.Length; i++)
                {
                    userPList[i] = TheAISGUserParameters[i].ToString();
                }
                sb.Append(string.Join(", ", userPList));
                sb.Append("]");
            }
            return sb.ToString();
        }

        #endregion Methods
    }
}
