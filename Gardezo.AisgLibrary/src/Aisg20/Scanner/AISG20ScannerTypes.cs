/*
 * Scan direction options and AISG 2.0 callback signatures. The node callback carries a vendor code
 * but, unlike the AISG 1.1 one, no address.
 */
using System;

namespace Gardezo.AisgLibrary.Aisg20.Scanner
{
    public enum ScanMode
    {
        LeftToRight,
        RightToLeft
    }
    public delegate void AISG20NodeDiscoveredDelegate(DateTime deviceDiscovered, byte[] uniqueIdentifier, AISGDeviceType type, byte[] vendorCode);
    public delegate void AISG20ScanCompleteDelegate(DateTime scanCompleted);
    public delegate void AISG20BroadcastCompleteDelegate();
}
