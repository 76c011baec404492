/*
 * Product IDs checked together with McpVids to classify a device.
 */
namespace Gardezo.McpUsb
{
    public enum McpPids
    {
        Default = 0xDD,
        Ace     = 0x08
    }
}
