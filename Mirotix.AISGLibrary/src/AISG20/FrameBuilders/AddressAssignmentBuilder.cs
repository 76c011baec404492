/*
 * Builds a broadcast XID frame whose AISG user parameters pair a device's unique identifier with
 * the node address to give it.
 */
using System;
using Mirotix.AISG.Library.HDLC.Frames;
using Mirotix.AISG.Library.HDLC.Parameters;
using Mirotix.AISG.Library.HDLC.Parameters.AISGUser;
namespace Mirotix.AISG.Library.AISG20.FrameBuilders
{
	/// <summary>
	/// Builds a AISG 2.0 Addess Assignment XID
	/// </summary>
	class AddressAssignmentBuilder
	{
		public static UnnumberedFrame Build(byte[] uniqueIdentifier, byte address)
		{
			if (null == uniqueIdentifier) throw new ArgumentNullException("uniqueIdentifier");
			// A null identifier is rejected, and so are 0x00 and 0xFF, leaving 1 to 254.
			if (address == 0x00 || address == 0xFF) throw new ArgumentOutOfRangeException("address", "The address must be between 1 and 254.");
			
			var paramSet = new ParameterSet();
			paramSet.TheAISGUserParameters.Add(new UniqueIdentifier(uniqueIdentifier));
			paramSet.TheAISGUserParameters.Add(new NodeAddress(address));
			UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);
			// Sets the broadcast flag, which the scan frame from DeviceScanBuilder leaves unset.
			frame.IsBroadcast = true;
			
			paramSet.WriteToIField(frame.IField);
			return frame;
		}
	}
}
