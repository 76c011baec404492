using System;
using Mirotix.AISG.Library;

namespace Mirotix.AISG.Library.AISG11.Scanner
{
    /// <summary>
    /// The delegate passed as an argument to AISG11Scanner.NodeDiscovered.
    /// </summary>
    /// <param name="deviceDiscovered">The time at which the device's response was
    ///  received.</param>
    /// <param name="uniqueIdentifier">The unique identifier of the device.</param>
    /// <param name="address">The address of the device.</param>
    /// <param name="type">The type of device i.e. TMA, Antenna.</param>
    public delegate void AISG11NodeDiscoveredDelegate(DateTime deviceDiscovered,
        byte[] uniqueIdentifier, byte address, AISGDeviceType type);
}
