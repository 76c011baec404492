/*
 * Power source flag: self-powered sets bit 0x40 and bus-powered leaves it clear.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221PowerSource
    {
        Mcp2221PowerSourceSelf = 0x40,
        Mcp2221PowerSourceBus  = 0x00
    }
}
