/*
 * Tracks attached devices: Scan polls once, StartScanning keeps watching, and the events fire as
 * devices appear or leave.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.McpUsb
{
    public interface IMcpMonitor
    {
        event EventHandler<McpDevice> DeviceFound;
        event EventHandler<McpDevice> DeviceRemoved;
        List<McpDevice> Devices { get; }
        
        void Scan();
        void StartScanning();
        void StopScanning();
    }
}
