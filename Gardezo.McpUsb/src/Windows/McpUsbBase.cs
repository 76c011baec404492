/*
 * Binds the status checks to the native library's last-error value.
 */
namespace Gardezo.McpUsb.Windows;

public class McpUsbBase : Gardezo.McpUsb.McpUsbBase
{
    public override int GetLastError() => mcp2221_dll_m.MCP2221.M_Mcp2221_GetLastError();
}
