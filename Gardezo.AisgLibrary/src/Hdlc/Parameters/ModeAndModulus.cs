/*
 * Represents the mode and modulus group of a parameter field: a 0x81 group identifier, a length
 * byte of 2, then one mode byte and one modulus byte. Parse and WriteToIField read and write that
 * same layout. A new instance defaults to two-way alternate with modulo 8, the values marked as
 * normal AISG use.
 */
using System;
using System.IO;

using Gardezo.AisgLibrary.Hdlc.Frames;

namespace Gardezo.AisgLibrary.Hdlc.Parameters
{
    public class ModeAndModulus
    {
        public const byte MODEMOD_GROUP_IDENTIFIER = (byte)0X81;

        public ModeAndModulus()
        {
        }

        /// <summary>
        /// Marked as flags, so a received byte with several bits set still casts and prints as a
        /// combination.
        /// </summary>
        [Flags]
        public enum Mode : byte
        {
            Unknown                    = 0x00,
            TwoWayAlternate            = 0x02, // normal use in AISG.
            TwoWaySimultaneous         = 0x04,
            NormalResponseMode         = 0x20,
            AsynchronousResponseMode   = 0x40,
            AsynchronousBalancedMode   = 0x80
        }

        [Flags]
        public enum Modulus : byte
        {
            Unknown       = 0x00,
            Mod8          = 0x80,	// modulo 8 (normal use in AISG)
            Mod128        = 0x40,
            Mod32768      = 0x20,
            Mod2147483648 = 0x10
        }

        internal void WriteToIField( IFieldContent iField ) {
            iField.Write( MODEMOD_GROUP_IDENTIFIER );

            iField.Write( (byte)0x02 );

            iField.Write( (byte)TheMode );
            iField.Write( (byte)TheModulus );
        }

        internal static ModeAndModulus Parse( DateTime frameReceived, Stream dataStream, AISGLog theLog ) {
            ModeAndModulus newItem = null;
            // A different first byte returns null after that byte is consumed; ParameterSet.Parse
            // seeks back before trying the other groups.
            if( dataStream.ReadByte() == MODEMOD_GROUP_IDENTIFIER ) {
                newItem = new ModeAndModulus();

                byte length = (byte)dataStream.ReadByte();
                // Any other length gives Unknown for both fields and skips that many bytes, so the
                // stream stays lined up with the next group.
                if( length == 0x02 ) {
                    newItem.TheMode = (Mode)(byte)dataStream.ReadByte();
                    newItem.TheModulus = (Modulus)(byte)dataStream.ReadByte();
                }
                else {
                    newItem.TheMode = Mode.Unknown;
                    newItem.TheModulus = Modulus.Unknown;
                    dataStream.Seek( (long)length, SeekOrigin.Current );
                }
            }

            return newItem;
        }
        public override string ToString() {
            return String.Format( "Mode={0}, Modulus={1}", TheMode.ToString(), TheModulus.ToString() );
        }

        public Mode TheMode = Mode.TwoWayAlternate;
        public Modulus TheModulus = Modulus.Mod8;
    }
}
