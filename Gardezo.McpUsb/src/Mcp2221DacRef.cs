/*
 * DAC reference choices, implicitly numbered 0 to 3 in declaration order.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221DacRef
    {
        Mcp2221DacRefVdd,
        Mcp2221DacRef1024,
        Mcp2221DacRef2048,
        Mcp2221DacRef4096
    }
}
