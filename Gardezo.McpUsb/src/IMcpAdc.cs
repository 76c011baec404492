/*
 * ADC reference and data access, each call returning success as a bool.
 */
namespace Gardezo.McpUsb
{
    public interface IMcpAdc
    {
        bool GetVref(byte whichToGet, ref byte vref);
        bool SetVref(byte whichToSet, byte vref);
        bool GetData(ref uint[] data);
    }
}
