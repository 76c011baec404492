/*
 * Divider codes 0 to 7, where code 1 is divide-by-2 and each later code doubles the divisor up to
 * 128, all within the low three bits.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221ClockDivision
    {
        Mcp2221ClockDivisionReserved = 0x00,
        Mcp2221ClockDivision2        = 0x01,
        Mcp2221ClockDivision4        = 0x02,
        Mcp2221ClockDivision8        = 0x03,
        Mcp2221ClockDivision16       = 0x04,
        Mcp2221ClockDivision32       = 0x05,
        Mcp2221ClockDivision64       = 0x06,
        Mcp2221ClockDivision128      = 0x07,
    }
}
