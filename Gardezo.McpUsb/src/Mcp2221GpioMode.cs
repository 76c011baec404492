/*
 * Byte-sized pin function codes 0 to 4, with 0xFF set aside as the invalid marker.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221GpioMode : byte
    {
        Mcp2221GpioModeGpio    = 0x00,
        Mcp2221GpioModeDedi    = 0x01,
        Mcp2221GpioModeAlt1    = 0x02,
        Mcp2221GpioModeAlt2    = 0x03,
        Mcp2221GpioModeAlt3    = 0x04,
        Mcp2221GpioModeInvalid = 0xFF
    }
}
