/*
 * I2C status byte values: idle, address not found, data ready and unknown.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221I2cState
    {
        Mcp2221I2cIdle = 0x00,
        Mcp2221I2cAddrNotFound = 0x25,
        Mcp2221I2cDataReady = 0x55,
        Mcp2221I2cUnknown = 0x62
    }
}
