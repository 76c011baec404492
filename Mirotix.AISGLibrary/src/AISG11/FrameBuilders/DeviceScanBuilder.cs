using System;
using Mirotix.AISG.Library.HDLC.Frames;
using Mirotix.AISG.Library.HDLC.Parameters;
using Mirotix.AISG.Library.HDLC.Parameters.AISGUser;

namespace Mirotix.AISG.Library.AISG11.FrameBuilders
{
    /// <summary>
    /// A factory class for building the correct XID frame for a device scan operation.
    /// </summary>
    internal class DeviceScanBuilder
	{
        /// <summary>
        /// Creates the frame. Uses information passed in to populate user parameter section of frame.
        /// </summary>
        /// <param name="uniqueIdentifier">The unique ID to search for.</param>
        /// <param name="bitMask">The bit mask to use in the search.</param>
        public static UnnumberedFrame Build(byte[] uniqueIdentifier, byte[] bitMask)
        {
            if(uniqueIdentifier == null) {
                throw new ArgumentNullException(nameof(uniqueIdentifier));
            }

            if(bitMask == null) {
                throw new ArgumentNullException(nameof(bitMask));
            }

            // Value and mask are matched bit for bit, so they must be the same length.
            if(uniqueIdentifier.Length != bitMask.Length) {
                throw new ArgumentException("uniqueIdentifier and bitMask must be the same length");
            }

            ParameterSet parameterSet = new ParameterSet();

            // Add Tm01 Unique Identifier
            parameterSet.TheAISGUserParameters.Add(new UniqueIdentifier(uniqueIdentifier));

            // Add Tm03 Device Scan Bit Mask
            parameterSet.TheAISGUserParameters.Add(new DeviceScanBitMask(bitMask));

            // Create the XID frame
            UnnumberedFrame xidFrame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);

            parameterSet.WriteToIField(xidFrame.IField);

            return xidFrame;
        }
	}
}
