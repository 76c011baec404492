using Mirotix.AISG.Library.HDLC.Frames;
using Mirotix.AISG.Library.HDLC.Parameters;
using Mirotix.AISG.Library.HDLC.Parameters.AISGUser;
namespace Mirotix.AISG.Library.AISG20.FrameBuilders
{
	/// <summary>
	/// A collection of static methods that simplifies building device reset frames.
	/// </summary>
	class XidResetBuilder
	{
		/// <summary>
		/// Build an XID reset frame.
		/// </summary>
		/// <param name="isBroadcast">true to make a broadcast frame.</param>
		/// <returns>A complete HDLC frame.</returns>
		/// <remarks>Note that it is not entirely clear what a broadcast reset does.  The 
		/// AISG 2.0 Specification Diagram 6h is very unclear.</remarks>
		public static UnnumberedFrame Build(bool isBroadcast)
		{
			// The frame holds only the reset parameter; when isBroadcast is false, the frame's
			// default addressing is used.
			var frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);
			frame.IsBroadcast = isBroadcast;

			var paramSet = new ParameterSet();
			paramSet.TheAISGUserParameters.Add(new AISG20ResetDeviceCommand());
			paramSet.WriteToIField(frame.IField);
			return frame;
		}
	}
}
