/*
 * Pin direction: input is 1, output is 0, and invalid is a separate sentinel.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221GpioDirection
    {
        Mcp2221GpioDirectionInput = 0x01,
        Mcp2221GpioDirectionOutput = 0x00,
        Mcp2221GpioDirectionInvalid = 0xEF
    }
}
