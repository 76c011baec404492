/*
 * Builds the broadcast XID frame that assigns an HDLC address to the node holding a given unique
 * identifier, writing the identifier and the address as AISG user parameters into the frame's
 * I-field.
 */
using System;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Hdlc.Parameters;
using Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;

namespace Gardezo.AisgLibrary.Aisg11.FrameBuilders
{
    class AddressAssignmentBuilder
    {
        public static UnnumberedFrame Build(byte[] uniqueIdentifier, byte address)
        {
            if (uniqueIdentifier == null)
            {
                throw new ArgumentNullException("uniqueIdentifier");
            }
            // Only 1 to 254 pass; 0 or 255 throws before any frame is built.
            if (address == 0 || address == 255)
            {
                throw new ArgumentOutOfRangeException("address", "The address must be between 1 and 254.");
            }

            ParameterSet theParameters = new ParameterSet();
            theParameters.TheAISGUserParameters.Add(new UniqueIdentifier(uniqueIdentifier));
            theParameters.TheAISGUserParameters.Add(new NodeAddress(address));

            UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);
            // Unlike the device scan builder, this one marks its frame broadcast itself.
            frame.IsBroadcast = true;

            theParameters.WriteToIField(frame.IField);

            return frame;
        }
    }
}
