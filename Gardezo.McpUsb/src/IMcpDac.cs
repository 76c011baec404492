/*
 * DAC reference and output value access by selector byte; each call returns success as a bool.
 */
namespace Gardezo.McpUsb
{
    public interface IMcpDac
    {
        bool GetVref(byte whichToGet, ref byte vref);
        bool SetVref(byte whichToSet, byte vref);
        bool GetValue(byte whichToGet, ref byte value);
        bool SetValue(byte whichToSet, byte value);
    }
}
