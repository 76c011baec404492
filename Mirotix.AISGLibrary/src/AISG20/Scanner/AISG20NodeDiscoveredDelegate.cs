using System;
using Mirotix.AISG.Library;

namespace Mirotix.AISG.Library.AISG20.Scanner
{
    /// <summary>
    /// The delegate passed as an argument to AISG20Scanner.NodeDiscovered.
    /// </summary>
    /// <param name="deviceDiscovered">The time at which the device's response was
    ///  received.</param>
    /// <param name="uniqueIdentifier">The unique identifier of the device.</param>
    /// <param name="type">The type of device i.e. TMA, Antenna.</param>
    /// <param name="vendorCode">The vendor/manufacturer code of the device.</param>
    public delegate void AISG20NodeDiscoveredDelegate(DateTime deviceDiscovered,
        byte[] uniqueIdentifier, AISGDeviceType type, byte[] vendorCode);
}
