using System;

namespace Gardezo.PimPalClient
{
    /// <summary>
    /// Backed by long because the flags run past bit 31; bits 12-15, 30-31, 38-39, 45-47, 52-53 and
    /// 62-63 are unused.
    /// </summary>
    [Flags]
    public enum CalibrationSection : long
    {
        None = 0,

        // Only PIM (IPA)
        IpaTr1Transmitter1 = 1L << 0,
        IpaTr1Transmitter2 = 1L << 1,
        IpaTr1Receiver = 1L << 2,
        IpaTr1MonitorPort = 1L << 3,
        IpaTr1ReturnLoss1 = 1L << 4,
        IpaTr1ReturnLoss2 = 1L << 5,
        IpaTr2Transmitter1 = 1L << 6,
        IpaTr2Transmitter2 = 1L << 7,
        IpaTr2Receiver = 1L << 8,
        IpaTr2MonitorPort = 1L << 9,
        IpaTr2ReturnLoss1 = 1L << 10,
        IpaTr2ReturnLoss2 = 1L << 11,

        // The following in bits 16 - 31 are for BPIM only
        BpimTrPort1Transmitter1 = 1L << 16,
        BpimTrPort1Transmitter2 = 1L << 17,
        BpimTrPort1ReceiverLow = 1L << 18,
        BpimTrPort1ReceiverHigh = 1L << 19,
        BpimTrPort2Transmitter1 = 1L << 20,
        BpimTrPort2Transmitter2 = 1L << 21,
        BpimTrPort2ReceiverLow = 1L << 22,
        BpimTrPort2ReceiverHigh = 1L << 23,
        BpimFePort1Transmitter1 = 1L << 24,
        BpimFePort1Transmitter2 = 1L << 25,
        BpimFePort1Receiver = 1L << 26,
        BpimFePort2Transmitter1 = 1L << 27,
        BpimFePort2Transmitter2 = 1L << 28,
        BpimFePort2Receiver = 1L << 29,

        /// <summary>
        /// Bit 32 and above need the 1L shift, since a 32-bit shift of 1 would wrap back to a low
        /// bit.
        /// </summary>
        RtfPrimaryReceiver = 1L << 32, // For RTF
        RtfReferenceReceiver = 1L << 33, // For RTF
        RtfPhaseDetector = 1L << 34, // For RTF
        RtfPhaseOffset = 1L << 35, // For RTF
        RtfReflectometer = 1L << 36, // For RTF
        RtfCalStandards = 1L << 37, // For RTF

        IvaReceiverLow = 1L << 40, // For IVA
        IvaReceiverHigh = 1L << 41, // For IVA
        IvaReceiverReturnLoss = 1L << 42, // For IPA/IVA
        IvaReflectometer = 1L << 43, // For IVA
        IvaForwardPower = 1L << 44, // For IVA/IWA

        IwaReversePower = 1L << 48, // For IWA
        IwaForwardPower = 1L << 49, // For IWA
        IwaPhase = 1L << 50, // For IWA
        IwaOsl = 1L << 51, // For IWA

        /// <summary>
        /// Ports 3 and 4 for BPIM sit here rather than next to ports 1 and 2, so a BPIM mask cannot
        /// be taken from bits 16-31 alone.
        /// </summary>
        BpimTrPort3Transmitter1 = 1L << 54, // To leave ample space above, start with 54
        BpimTrPort3Transmitter2 = 1L << 55,
        BpimTrPort3ReceiverLow = 1L << 56,
        BpimTrPort3ReceiverHigh = 1L << 57,
        BpimTrPort4Transmitter1 = 1L << 58,
        BpimTrPort4Transmitter2 = 1L << 59,
        BpimTrPort4ReceiverLow = 1L << 60,
        BpimTrPort4ReceiverHigh = 1L << 61,
    }
}
