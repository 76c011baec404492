/*
 * Byte values shared by the framing code: the flag, the escape marker, and the broadcast and
 * no-address values.
 */
namespace Gardezo.AisgLibrary.Internal.Hdlc
{
    class HDLCConstants
    {
        public const byte HDLC_FLAG = 0x7E;
        public const byte HDLC_ESCAPE = 0x7D;
        public const byte BROADCAST_ADDRESS = 0xFF;
        public const byte NO_ADDRESS = 0x00;
    }
}
