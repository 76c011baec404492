/*
 * Builds a broadcast XID frame whose AISG user parameters carry a device's unique identifier
 * followed by the node address to assign to it.
 */
using System;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Hdlc.Parameters;
using AisgUser = Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;

namespace Gardezo.AisgLibrary.Aisg20.FrameBuilders
{
    class AddressAssignmentBuilder
    {
        public static UnnumberedFrame Build(byte[] uniqueIdentifier, byte address)
        {
            if (uniqueIdentifier == null) 
                throw new ArgumentNullException("uniqueIdentifier");

            // Only 1 to 254 pass; for example, an address of 0xFF or 0x00 throws before any frame
            // is built.
            if (address == 0xFF || address == 0x00)
                throw new ArgumentOutOfRangeException("address", "The address must be between 1 and 254.");

            ParameterSet parameterSet = new ParameterSet();
            parameterSet.TheAISGUserParameters.Add(new AisgUser.UniqueIdentifier(uniqueIdentifier));
            parameterSet.TheAISGUserParameters.Add(new AisgUser.NodeAddress(address));

            UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);
            frame.IsBroadcast = true;
            parameterSet.WriteToIField(frame.IField);

            return frame;
        }
    }
}
