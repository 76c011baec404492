using System;
using System.IO;
using Mirotix.AISG.Library.HDLC.Frames;

namespace Mirotix.AISG.Library.HDLC.Parameters
{
    /// <summary>
    /// Class for handling the details of ModeAndModulus as specified in ""Specification of the
    /// physical and link layers of the RETSBUS standard", Section 2.4.1".
    /// </summary>
    public class ModeAndModulus
    {
        #region Constants
        /// <summary>
        /// Group identifier for a Mode and Modulus format
        /// </summary>
        public const byte MODEMOD_GROUP_IDENTIFIER = 0x81;
        #endregion Constants

        #region Methods
        /// <summary>
        /// Writes the Mode And Modulus Parameter to an IField
        /// </summary>
        /// <param name="iField">The IField Content object to write the data to</param>
        internal void WriteToIField(IFieldContent iField)
        {
            iField.Write(MODEMOD_GROUP_IDENTIFIER);
            iField.Write((byte)0x02); //Group Length
            iField.Write((byte)TheMode);
            iField.Write((byte)TheModulus);
        }

        /// <summary>
        /// Decodes the data in the IField content to create a ModeAndModulus parameter
        /// </summary>
        /// <param name="frameReceived">The time the frame was received</param>
        /// <param name="dataStream">The stream of data from a completely null validated I-FRAME IField</param>
        /// <param name="theLog">The log to output errors to</param>
        /// <returns>The partialy recreated ParameterSet, or NULL if an error occured in the parsing</returns>
        internal static ModeAndModulus Parse(DateTime frameReceived, Stream dataStream, AISGLog theLog)
        {
            ModeAndModulus res = null;

            /* check byte 1 of iField is correct modmod format*/
            if (dataStream.ReadByte() == MODEMOD_GROUP_IDENTIFIER)
            {
                res = new ModeAndModulus();

                byte gl = (byte)dataStream.ReadByte();

                // A group length other than two still yields an object, with both fields set to
                // Unknown, and the group's bytes are skipped.
                if (gl == 0x02)
                {
                    // Values are cast without checking, so bytes outside the listed flags still
                    // produce Mode or Modulus values.
                    res.TheMode = (Mode)dataStream.ReadByte();
                    res.TheModulus = (Modulus)dataStream.ReadByte();
                }
                else
                {
                    res.TheMode = Mode.Unknown;
                    res.TheModulus = Modulus.Unknown;
                    // Seek by the group length moves past the group's contents, which come right
                    // after the length byte.
                    dataStream.Seek(gl, SeekOrigin.Current);
                }
            }

            return res;
        }

        #endregion Methods

        #region Enumerations

        /// <summary>
        /// Available modes for Modulus/Mode (see "2.4.1 Parameterised information field")
        /// </summary>
        [Flags]
        public enum Mode : byte
        {
            /// <summary>
            /// The mode is either not set, or not supported
            /// </summary>
            Unknown = 0x00, 
            /// <summary>
            /// Two Way Alternate
            /// </summary>
            TwoWayAlternate = 0x02, 
            /// <summary>
            /// Two way Simultaneous
            /// </summary>
            TwoWaySimultaneous = 0x04, 
            /// <summary>
            /// Normal Response Mode
            /// </summary>
            NormalResponseMode = 0x20, 
            /// <summary>
            /// Asynchronous Response Mode
            /// </summary>
            AsynchronousResponseMode = 0x40, 
            /// <summary>
            /// Asynchronous Balanced Mode
            /// </summary>
            AsynchronousBalancedMode = 0x80 
        }

        /// <summary>
        /// Available Modulus for Modulus/Mode (see "2.4.1 Parameterised information field")
        /// </summary>
        [Flags]
        public enum Modulus : byte
        {
            /// <summary>
            /// The modulus is either not set, or not supported
            /// </summary>
            Unknown = 0x00, 
            /// <summary>
            /// Window size of 8
            /// </summary>
            Mod8 = 0x80, 
            /// <summary>
            /// Window size of 128; Not Supported
            /// </summary>
            Mod128 = 0x40, 
            /// <summary>
            /// Window size of 32768; Not Supported
            /// </summary>
            Mod32768 = 0x20, 
            /// <summary>
            /// Window size of 2147483648; Not Supported
            /// </summary>
            Mod2147483648 = 0x10 
        }
        #endregion Enumerations
        #region Data members
        /// <summary>
        /// The Mode for the parameter
        /// </summary>
        public Mode TheMode = Mode.TwoWayAlternate;

        /// <summary>
        /// The Modulus for the parameter
        /// </summary>
        public Modulus TheModulus = Modulus.Mod8;
        #endregion Data members
        #region Methods
        /// <summary>
        /// Creates a string representing this object for debugging purposes
        /// </summary>
        /// <returns>A string representing this object</returns>
        public override string ToString()
        {
            return string.Format("Mode={0}, Modulus={1}", TheMode.ToString(), TheModulus.ToString());
        }

        #endregion Methods      
    }
}
