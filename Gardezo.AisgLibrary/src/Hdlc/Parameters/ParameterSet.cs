/*
 * Holds the parameters of a parameterised information field and converts between that object form
 * and the raw field. Writing emits the 0x81 format identifier, then the HDLC group, the mode and
 * modulus group and the AISG user group, each only when present. Parsing reads the same format
 * identifier and then one group after another, in any order. For each group it tries the mode and
 * modulus parser, then the HDLC parser, then the AISG user parser, all from the same start
 * position, and it stops at the first group that none of them accepts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Hdlc.Parameters.Hdlc;
using Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;

namespace Gardezo.AisgLibrary.Hdlc.Parameters
{
    public class ParameterSet
    {
        public const byte FORMAT_IDENTIFIER = 0x81;

        /// <summary>
        /// Null until set or parsed; while it is null, WriteToIField leaves this group out.
        /// </summary>
        public ModeAndModulus TheModeAndModulus;

        /// <summary>
        /// The lists start empty rather than null, so Parse can add to them directly.
        /// </summary>
        public List<HDLCParameterBase> TheHDLCParameters = new List<HDLCParameterBase>();

        public List<AISGUserParameterBase> TheAISGUserParameters = new List<AISGUserParameterBase>();

        internal ParameterSet()
        {
        }

        internal void WriteToIField(IFieldContent iField)
        {
            iField.Write(FORMAT_IDENTIFIER);

            // Null or empty lists write no group header at all, not a zero-length group.
            if( TheHDLCParameters != null && TheHDLCParameters.Count > 0 ) {
                byte group = HDLCParameterParser.HDLC_GROUP_IDENTIFIER;
                ParameterBase[] parameters = TheHDLCParameters.ToArray();

                WriteParameterSet( group, parameters, iField );
            }

            if( TheModeAndModulus != null ) {
                TheModeAndModulus.WriteToIField( iField );
            }

            if( TheAISGUserParameters != null && TheAISGUserParameters.Count > 0 ) {
                // Group identifier written for the AISG user parameters; the HDLC group uses 0x80.
                byte group = 0xF0;
                ParameterBase[] parameters = TheAISGUserParameters.ToArray();

                WriteParameterSet( group, parameters, iField );
            }
        }

        private static void WriteParameterSet( byte groupID, ParameterBase[] parameters, IFieldContent iField ) {
            // The group length counts one ID byte and one length byte per parameter on top of its
            // data. Example: two parameters of one data byte each give 2 × 3 = 6.
            int parameterLength = 0;

            foreach( ParameterBase item in parameters ) {
                parameterLength += (item.RawData.Length + 2);
            }

            // The length is written as a single byte, so a total above 255 throws before any byte
            // of this group is written.
            if( parameterLength > 255 ) {
                throw new Exception( "Parameter Set too large" );
            }

            iField.Write( groupID );

            iField.Write( (byte)parameterLength );

            // Each entry is written as its ID, its data length and then the data bytes.
            foreach( ParameterBase item in parameters ) {
                iField.Write( item.ID );

                byte[] data = item.RawData;
                iField.Write( (byte)data.Length );
                iField.Write( data );
            }
        }

        internal static ParameterSet Parse( DateTime frameReceived, byte[] iField, AISGLog theLog ) {
            // The result is never null: empty input, a wrong format identifier or an unknown group
            // all give a set holding whatever was parsed before that point.
            ParameterSet set = new ParameterSet();

            if( iField != null && iField.Length > 0 ) {
                using( MemoryStream dataStream = new MemoryStream( iField ) ) {
                    if( dataStream.ReadByte() == FORMAT_IDENTIFIER ) {
                        while( dataStream.Position < dataStream.Length ) {
                            // Each parser consumes the group identifier it checks, so this
                            // position lets the next parser start again from the same byte.
                            long parameterStart = dataStream.Position;

                            ModeAndModulus modeAndModulus = ModeAndModulus.Parse( frameReceived, dataStream, theLog );

                            if( modeAndModulus != null ) {
                                set.TheModeAndModulus = modeAndModulus;
                            }
                            else {
                                dataStream.Seek( parameterStart, SeekOrigin.Begin );

                                // The cast holds because the HDLC parser builds its array from a
                                // list of HDLCParameterBase.
                                HDLCParameterBase[] hdlcParameters = (HDLCParameterBase[])HDLCParameterParser.Parse( frameReceived, dataStream, theLog );
                                if( hdlcParameters != null ) {
                                    foreach( HDLCParameterBase item in hdlcParameters ) {
                                        set.TheHDLCParameters.Add( item );
                                    }
                                }
                                else {
                                    // didn't recognise a hdlc parameter, try reading an aisg user parameter
                                    dataStream.Seek( parameterStart, SeekOrigin.Begin );

                                    AISGUserParameterBase[] userParameters = (AISGUserParameterBase[])AISGUserParameterParser.Parse( frameReceived, dataStream, theLog );
                                    if( userParameters != null ) {
                                        foreach( AISGUserParameterBase item in userParameters ) {
                                            set.TheAISGUserParameters.Add( item );
                                        }
                                    }
                                    else {
                                        theLog.LogErrorMessage( frameReceived, "Unknown Parameter Set", "A Parameterised Information field was received with an invalid group identifier.", iField );
                                        // Without a recognised group its length is unknown, so the
                                        // rest of the field can't be skipped and parsing stops
                                        // here.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else {
                        // A wrong format identifier still returns the empty set.
                        theLog.LogErrorMessage( frameReceived, "Invalid I-Field", "A Parameterised Information field was received with an invalid format identifier.", iField );
                    }
                }
            }
            
            return set;
        }

        /// <summary>
        /// Gives for example "ModeModulus[Mode=TwoWayAlternate, Modulus=Mod8]
        /// HDLC[TXWindowSize=1]", leaving out the parts that are empty.
        /// </summary>
        public override string ToString() {
            StringBuilder sb = new StringBuilder();

            if( TheModeAndModulus != null ) {
                sb.Append( "ModeModulus[" + TheModeAndModulus.ToString() + "]" );
            }

            if( TheHDLCParameters != null && TheHDLCParameters.Count > 0 ) {
                if( sb.Length > 0 ) sb.Append( " " );

                sb.Append( "HDLC[" );
                string[] items = new string[TheHDLCParameters.Count];
                for( int i = 0; i < items.Length; ++i ) {
                    items[i] = TheHDLCParameters[i].ToString();
                }
                sb.Append( String.Join( ", ", items ) );
                sb.Append( "]" );
            }

            if( TheAISGUserParameters != null && TheAISGUserParameters.Count > 0 ) {
                if( sb.Length > 0 ) sb.Append( " " );

                sb.Append( "AISG[" );
                string[] items = new string[TheAISGUserParameters.Count];
                for( int i = 0; i < items.Length; ++i ) {
                    items[i] = TheAISGUserParameters[i].ToString();
                }
                sb.Append( String.Join( ", ", items ) );
                sb.Append( "]" );
            }

            return sb.ToString();
        }
    }
}
