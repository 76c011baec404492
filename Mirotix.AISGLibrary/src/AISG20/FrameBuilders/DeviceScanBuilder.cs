/*
 * Builds an XID device-scan frame carrying an identifier pattern and a bit mask as AISG user
 * parameters, without setting the broadcast flag.
 */
using System;
using Mirotix.AISG.Library.HDLC.Frames;
using Mirotix.AISG.Library.HDLC.Parameters;
using Mirotix.AISG.Library.HDLC.Parameters.AISGUser;
namespace Mirotix.AISG.Library.AISG20.FrameBuilders
{
    class DeviceScanBuilder
    {
        public static UnnumberedFrame Build(byte[] uniqueIdentifier, byte[] bitMask)
        {
            if (null == uniqueIdentifier) throw new ArgumentNullException("uniqueIdentifier");
            if (null == bitMask) throw new ArgumentNullException("bitMask");
            // Each identifier byte must have a mask byte at the same index, so both arrays must be
            // non-null and of equal length.
            if (uniqueIdentifier.Length != bitMask.Length) throw new ArgumentException("uniqueIdentifier and bitMask must be the same length");

            var paramSet = new ParameterSet();
            paramSet.TheAISGUserParameters.Add(new UniqueIdentifier(uniqueIdentifier));
            paramSet.TheAISGUserParameters.Add(new DeviceScanBitMask(bitMask));
            UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);

            paramSet.WriteToIField(frame.IField);
            return frame;
        }
    }
}
