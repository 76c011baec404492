/*
 * One bit per pin, so pins combine by OR: Gpio0 | Gpio2 is 0x05.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221Gpio
    {
        Mcp2221Gpio0 = 0x01,
        Mcp2221Gpio1 = 0x02,
        Mcp2221Gpio2 = 0x04,
        Mcp2221Gpio3 = 0x08
    }
}
