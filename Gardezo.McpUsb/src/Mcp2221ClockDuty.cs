/*
 * Duty-cycle codes in steps of 0x08, occupying bits 3 and 4.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221ClockDuty
    {
        Mcp2221ClockDuty0  = 0x00,
        Mcp2221ClockDuty25 = 0x08,
        Mcp2221ClockDuty50 = 0x10,
        Mcp2221ClockDuty75 = 0x18
    }
}
