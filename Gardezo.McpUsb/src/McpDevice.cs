/*
 * Immutable record of a device's USB identity, built by the monitor from a device ID string, plus
 * the checks that decide which devices count.
 */
using System.Dynamic;

namespace Gardezo.McpUsb
{
    public class McpDevice
    {

        public McpDevice(int vid, int pid, string? serialNumber, string? productDescriptor, string? manufacturerDescriptor)
        {
            Vid = vid;
            Pid = pid;
            SerialNumber = serialNumber;
            ProductDescriptor = productDescriptor;
            ManufacturerDescriptor = manufacturerDescriptor;
        }
        
        public readonly int Vid;
        public readonly int Pid;
        public readonly string? SerialNumber;
        public readonly string? ProductDescriptor;
        public readonly string? ManufacturerDescriptor;

        public override string ToString()
        {
            // An ACE device shows its product descriptor, or "ACE" when that is null, as it is for
            // monitor-built devices; any other device shows "MCP", for example "[MCP] 0001".
            var prefix = IsAce ? ProductDescriptor ?? "ACE" : "MCP";
            return $"[{prefix}] {SerialNumber}";
        }

        /// <summary>
        /// Under the default VID any PID counts; under the Gardezo VID only the Ace PID does.
        /// </summary>
        public bool IsMcp => IsAce || Vid == (int)McpVids.Default;
        public bool IsAce => Vid == (int)McpVids.Gardezo && Pid == (int)McpPids.Ace;
    }
}
