/*
 * Creates an XID frame whose only AISG user parameter is the reset-device command, addressed to
 * all devices when isBroadcast is true.
 */
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Hdlc.Parameters;
using AisgUser = Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;

namespace Gardezo.AisgLibrary.Aisg20.FrameBuilders
{
    /// <summary>
    /// Build an XID frame to perform a device reset.
    /// </summary>
    class XidResetBuilder
    {
        public static UnnumberedFrame Build(bool isBroadcast)
        {
            UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);
            frame.IsBroadcast = isBroadcast;
            // The collection initializer calls Add on the existing TheAISGUserParameters list, so
            // the reset command is its only entry.
            var reqParams = new ParameterSet
            {
                TheAISGUserParameters = { new AisgUser.AISG20ResetDeviceCommand() }
            };
            reqParams.WriteToIField(frame.IField);
            return frame;
        }
    }
}
