/*
 * Pin level: high is 1, low is 0, plus a distinct invalid sentinel.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221GpioValue
    {
        Mcp2221GpioValueHigh = 0x01,
        Mcp2221GpioValueLow = 0x00,
        Mcp2221GpioValueInvalid = 0xEE
    }
}
