/*
 * Opens one device and exposes its USB identity and descriptors alongside the I2C, ADC, DAC and
 * GPIO sub-interfaces. The identity properties are read back from the device, and each setter
 * reports whether its write succeeded.
 */
using mcp2221_dll_m;

namespace Gardezo.McpUsb
{
    public interface IMcpUsbDriver
    {
        void Open(McpDevice device);
        bool IsOpen { get; }
        void Close();
        public int Vid { get; }
        public int Pid { get; }
        public string? SerialNumber { get; }
        public string? ProductDescriptor { get; }      
        public string? ManufacturerDescriptor { get; }

        bool SetVidPid(int vid, int pid);
        bool SetSerialNumber(string? serialNumber);
        bool SetProductDescriptor(string? productDescriptor);
        bool SetManufacturerDescriptor(string? manufacturerDescriptor);
        
        IMcpI2c I2c { get; }
        IMcpAdc Adc { get; }
        IMcpDac Dac { get; }
        IMcpGpio Gpio { get; }
    }
}
