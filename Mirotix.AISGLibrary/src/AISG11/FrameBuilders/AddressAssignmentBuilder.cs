using System;
using Mirotix.AISG.Library.HDLC.Frames;
using Mirotix.AISG.Library.HDLC.Parameters;
using Mirotix.AISG.Library.HDLC.Parameters.AISGUser;

namespace Mirotix.AISG.Library.AISG11.FrameBuilders
{
    /// <summary>
    /// A factory class for building the correct XID frame for an address assignment
    /// operation.
    /// </summary>
    internal class AddressAssignmentBuilder
    {
        /// <summary>
        /// Creates the frame. Uses information passed in to populate user parameter section of frame.
        /// </summary>
        /// <param name="uniqueIdentifier">The unique ID of the device to record the address for.</param>
        /// <param name="address">The address to assign to the device.</param>
        public static UnnumberedFrame Build(byte[] uniqueIdentifier, byte address)
        {
            if(uniqueIdentifier == null) {
                throw new ArgumentNullException(nameof(uniqueIdentifier));
            }

            // 0 and 0xFF are rejected. Valid assignable addresses are 1..254.
            if(address == 0x0 || address == 0xFF) {
                throw new ArgumentOutOfRangeException(nameof(address), "The address must be between 1 and 254.");
            }

            ParameterSet parameterSet = new ParameterSet();

            // Add Tm01 Unique Identifier
            parameterSet.TheAISGUserParameters.Add(new UniqueIdentifier(uniqueIdentifier));

            // Add Tm02 Node Address
            parameterSet.TheAISGUserParameters.Add(new NodeAddress(address));

            // Create the XID frame. We're using XID just to broadcast to everyone.
            UnnumberedFrame xidFrame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);

            // Sent as a broadcast. The unique identifier in the I-field is what selects the
            // device.
            xidFrame.IsBroadcast = true;

            parameterSet.WriteToIField(xidFrame.IField);

            return xidFrame;
        }
    }
}
