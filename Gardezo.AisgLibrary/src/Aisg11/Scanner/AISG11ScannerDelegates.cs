/*
 * Callback types for reporting a discovered AISG 1.1 node, with its ID, address and type, and for
 * reporting that a scan has finished.
 */
using System;

namespace Gardezo.AisgLibrary.Aisg11.Scanner
{
    public delegate void AISG11NodeDiscoveredDelegate(DateTime deviceDiscovered, byte[] uniqueIdentifier, byte address, AISGDeviceType type);
    public delegate void AISG11ScanCompleteDelegate(DateTime scanCompleted);
}
