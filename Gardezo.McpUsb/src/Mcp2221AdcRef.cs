/*
 * ADC reference choices, implicitly numbered 0 to 3 in declaration order.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221AdcRef
    {
        Mcp2221AdcRefVdd,
        Mcp2221AdcRef1024,
        Mcp2221AdcRef2048,
        Mcp2221AdcRef4096
    }
}
