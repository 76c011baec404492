/*
 * Gives the AISG 2.0 TMA procedure ids as plain byte constants, each cast from the matching
 * AISG20Command member, so they can be passed wherever a byte is expected.
 */
using Gardezo.AisgLibrary.Aisg20;

namespace Gardezo.AisgLibrary.Internal
{
    /// <summary>
    /// Procedure ids of the AISG 2.0 TMA commands, as the bytes WriteMessageBegin takes.
    /// </summary>
    internal static class AISGCommand
    {
        public const byte AISG_SET_TMA_MODE = (byte)AISG20Command.TMASetMode;
        public const byte AISG_GET_TMA_MODE = (byte)AISG20Command.TMAGetMode;
        public const byte AISG_SET_TMA_GAIN = (byte)AISG20Command.TMASetGain;
        public const byte AISG_GET_TMA_GAIN = (byte)AISG20Command.TMAGetGain;
        public const byte AISG_SET_TMA_DEVICE_DATA = (byte)AISG20Command.TMASetDeviceData;
        public const byte AISG_GET_TMA_DEVICE_DATA = (byte)AISG20Command.TMAGetDeviceData;
        /// <summary>
        /// The configuration inquiry uses the number-of-subunits procedure id.
        /// </summary>
        public const byte AISG_INQUIRE_TMA_CONFIGURATION = (byte)AISG20Command.TMAGetNumberOfSubunits;
    }
}
