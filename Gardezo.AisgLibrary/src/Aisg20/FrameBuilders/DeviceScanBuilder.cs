/*
 * Builds an XID device scan frame carrying a unique identifier value and a bit mask of the same
 * length; the frame's broadcast flag is not set here.
 */
using System;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Hdlc.Parameters;
using AisgUser = Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;

namespace Gardezo.AisgLibrary.Aisg20.FrameBuilders
{
    class DeviceScanBuilder
    {
        public static UnnumberedFrame Build(byte[] uniqueIdentifier, byte[] bitMask)
        {
            if (uniqueIdentifier == null) 
                throw new ArgumentNullException(nameof(uniqueIdentifier));

            if (bitMask == null) 
                throw new ArgumentNullException(nameof(bitMask));

            // Value and mask must pair byte for byte; for example, a 2-byte identifier with a
            // 1-byte mask throws ArgumentException.
            if (uniqueIdentifier.Length != bitMask.Length) 
                throw new ArgumentException("uniqueIdentifier and bitMask must be the same length");

            ParameterSet parameterSet = new ParameterSet();
            parameterSet.TheAISGUserParameters.Add(new AisgUser.UniqueIdentifier(uniqueIdentifier));
            parameterSet.TheAISGUserParameters.Add(new AisgUser.DeviceScanBitMask(bitMask));

            UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);
            parameterSet.WriteToIField(frame.IField);

            return frame;
        }
    }
}
