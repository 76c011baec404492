/*
 * Wake-up flag: enabled sets bit 0x20 and disabled leaves it clear.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221WakeUp
    {
        Mcp2221WakeUpDisabled = 0x00,
        Mcp2221WakeUpEnabled  = 0x20
    }
}
