/*
 * I2C bit rates in hertz, uint-backed so that SetSpeed passes them straight through.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221I2cSpeed : uint
    {
        Mcp2221I2cSpeedSm = 100000,
        Mcp2221I2cSpeedFm = 400000
    }
}
