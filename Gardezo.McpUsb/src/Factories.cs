/*
 * Hands out the Windows monitor and driver as their interfaces.
 */
using Gardezo.McpUsb.Windows;

namespace Gardezo.McpUsb;

public static class Factories
{
    public static IMcpMonitor CreateMonitor() => new McpMonitor();
    public static IMcpUsbDriver CreateMcpUsbDriver() => new McpUsbDriver();
}
