/*
 * Builds an XID device scan frame whose I-field carries a unique-identifier value and a bit mask
 * of the same length as AISG user parameters; AISG11Transport sends it on its startup polls, and
 * the scanner sends it on its startup polls and on each step of its tree search.
 */
using System;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Hdlc.Parameters;
using Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;

namespace Gardezo.AisgLibrary.Aisg11.FrameBuilders
{
    class DeviceScanBuilder
    {
        public static UnnumberedFrame Build(byte[] uniqueIdentifier, byte[] bitMask)
        {
            if (uniqueIdentifier == null)
            {
                throw new ArgumentNullException("uniqueIdentifier");
            }
            if (bitMask == null)
            {
                throw new ArgumentNullException("bitMask");
            }
            // Lengths must match byte for byte, so a one-byte value needs a one-byte mask; a
            // mismatch throws before any frame is built.
            if (uniqueIdentifier.Length != bitMask.Length)
            {
                throw new ArgumentException("uniqueIdentifier and bitMask must be the same length");
            }

            ParameterSet theParameters = new ParameterSet();
            theParameters.TheAISGUserParameters.Add(new UniqueIdentifier(uniqueIdentifier));
            theParameters.TheAISGUserParameters.Add(new DeviceScanBitMask(bitMask));

            // The broadcast flag is left unset here; AISG11Transport sets it on the frame it gets
            // back.
            UnnumberedFrame frame = new UnnumberedFrame(UnnumberedFrame.UnnumberedCommand.XID);

            theParameters.WriteToIField(frame.IField);

            return frame;
        }
    }
}
