/*
 * Applies per-pin function, direction and output arrays in one call.
 */
namespace Gardezo.McpUsb
{
    public interface IMcpGpio
    {
        bool SetSettings(byte whichToSet, ref byte[] pinFunctions, ref byte[] pinDirections, ref byte[] outputValues);
    }
}
