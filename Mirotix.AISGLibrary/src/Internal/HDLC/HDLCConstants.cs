namespace Mirotix.AISG.Library.Internal.HDLC
{
    /// <summary>
    /// Class for HDLC Constants.
    /// </summary>
    internal class HDLCConstants
    {
        /// <summary>
        /// Frame Start/End sequence
        /// </summary>
        public const byte HDLC_FLAG = 0x7E;

        /// <summary>
        /// Character used to escape/unescape FLAG and ESC characters normally occurring in the data stream
        /// </summary>
        public const byte HDLC_ESCAPE = 0x7D;

        /// <summary>
        ///ALL ATs
        /// </summary>
        public const byte BROADCAST_ADDRESS = 0xFF;

        /// <summary>
        /// NO AT
        /// </summary>
        public const byte NO_ADDRESS = 0x00;

    }
}
