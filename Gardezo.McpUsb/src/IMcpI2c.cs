/*
 * I2C bus speed plus read and write by device address; each call returns success as a bool.
 */
namespace Gardezo.McpUsb
{
    public interface IMcpI2c
    {
        bool SetSpeed(Mcp2221I2cSpeed speed);
        bool Read(ushort deviceAddress, ref byte[] buffer, uint bytesToRead);
        bool Write(ushort deviceAddress, ref byte[] buffer, uint bytesToWrite);
    }
}
