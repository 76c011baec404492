/*
 * I2C transfer variants named normal, repeated and no-stop, coded 0 to 2.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221I2cCrw
    {
        Mcp2221I2cCrwNormal   = 0x00,
        Mcp2221I2cCrwRepeated = 0x01,
        Mcp2221I2cCrwNostop   = 0x02
    }
}
