/*
 * Edge trigger bits: Both equals Rising OR Falling, 0b1010, and Invalid is zero.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221IntTrig
    {
        Mcp2221IntTrigInvalid = 0b0000,
        Mcp2221IntTrigRising  = 0b1000,
        Mcp2221IntTrigFalling = 0b0010,
        Mcp2221IntTrigBoth    = 0b1010
    }
}
