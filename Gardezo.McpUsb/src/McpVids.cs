/*
 * Vendor IDs that McpDevice compares against to classify devices.
 */
namespace Gardezo.McpUsb
{
    public enum McpVids
    {
        Default = 0x4D8,
        Gardezo  = 0x2159
    }
}
