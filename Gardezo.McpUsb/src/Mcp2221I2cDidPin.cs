/*
 * Pin identifier codes 0x02 through 0x06, each tied to one named pin role.
 */
namespace Gardezo.McpUsb
{
    public enum Mcp2221I2cDidPin
    {
        Mcp2221I2cDidPinLedUartRx     = 0x06,
        Mcp2221I2cDidPinLedUartTx     = 0x05,
        Mcp2221I2cDidPinLedI2c        = 0x04,
        Mcp2221I2cDidPinSspnd         = 0x03,
        Mcp2221I2cDidPinUsbCfg        = 0x02
    }
}
