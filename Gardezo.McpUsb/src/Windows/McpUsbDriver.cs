/*
 * Wraps one native MCP2221 connection. Open obtains a handle by VID, PID and serial, hands copies
 * of it to the nested I2C, ADC, DAC and GPIO classes, and caches the device's identity through
 * Refresh. Each setter writes to the device and then re-reads the affected property, so the cached
 * values mirror what the device reports. Success is judged from native status codes through the
 * inherited Ok, Fail and IsOk checks, and Close clears both the cache and the handle.
 */
using System;

namespace Gardezo.McpUsb.Windows
{
    public class McpUsbDriver : McpUsbBase, IMcpUsbDriver
    {
        /// <summary>
        /// Zero while closed; the nested classes keep the value it held when Open created them.
        /// </summary>
        private nint m_handle = IntPtr.Zero;

        public void Open(McpDevice device)
        {
            if (device.Vid < 0)
                throw new ArgumentException(nameof(device.Vid));
            if (device.Pid < 0)
                throw new ArgumentException(nameof(device.Pid));
            
            m_handle = mcp2221_dll_m.MCP2221.M_Mcp2221_OpenBySN((uint)device.Vid, (uint) device.Pid, device.SerialNumber);
            // The returned handle is not inspected; success is read from the library's last error
            // instead.
            if (Fail)
                throw new Exception($"Failed to open MCP device: {(McpStatus)GetLastError()}");

            // Each wrapper copies the handle value, so resetting m_handle in Close does not reach
            // them.
            I2c = new McpI2c(ref m_handle);
            Adc = new McpAdc(ref m_handle);
            Dac = new McpDac(ref m_handle);
            Gpio = new McpGpio(ref m_handle);
            
            // IsOpen must be set before Refresh, which only queries the device while open.
            IsOpen = true;
            Refresh();
        }

        public bool IsOpen { get; private set; }
        public int Vid { get; private set; }
        public int Pid { get; private set; }
        public string? SerialNumber { get; private set; }
        public string? ProductDescriptor { get; private set; }
        public string? ManufacturerDescriptor { get; private set; }
        /// <summary>
        /// These sub-interface properties stay unset until Open assigns them.
        /// </summary>
        public IMcpI2c I2c { get; private set; }
        public IMcpAdc Adc { get; private set; }
        public IMcpDac Dac { get; private set; }
        public IMcpGpio Gpio { get; private set; }

        public void Close()
        {
            if (IsOpen)
            {
                // IsOpen is cleared first, so a failed native close still leaves the driver marked
                // closed. The throw then skips the Refresh and handle reset below.
                IsOpen = false;
                if (IsFail(mcp2221_dll_m.MCP2221.M_Mcp2221_Close(m_handle)))
                    throw new Exception("Failed to close device");
            }

            // Called with IsOpen false, Refresh clears the cached identity; Close on an unopened
            // driver does only this.
            Refresh();
            m_handle = IntPtr.Zero;
        }

        /// <summary>
        /// A null name refreshes every property, and Vid or Pid refreshes both together; any other
        /// name reads nothing and returns true. Failures are ORed, so one failed read does not stop
        /// the rest, and the result is true only if every attempted read succeeded.
        /// </summary>
        public bool Refresh(string? propertyName = null)
        {
            var failed = false;

            if (IsOpen)
            {
                if (propertyName == null || propertyName == nameof(Vid) || propertyName == nameof(Pid))
                {
                    uint vid = 0, pid = 0;
                    // vid and pid start at 0, so a call that writes nothing leaves both cached as
                    // 0.
                    failed |= IsFail(mcp2221_dll_m.MCP2221.M_Mcp2221_GetVidPid(m_handle, ref vid, ref pid));
                    Vid = (int)vid;
                    Pid = (int)pid;
                }

                if (propertyName == null || propertyName == nameof(SerialNumber))
                {
                    SerialNumber = mcp2221_dll_m.MCP2221.M_Mcp2221_GetSerialNumberDescriptor(m_handle);
                    // The string getters signal failure only through the last error, hence the
                    // Fail check right after each call.
                    failed |=Fail;
                }

                if (propertyName == null || propertyName == nameof(ProductDescriptor))
                {
                    ProductDescriptor = mcp2221_dll_m.MCP2221.M_Mcp2221_GetProductDescriptor(m_handle);
                    failed |= Fail;      
                }

                if (propertyName == null || propertyName == nameof(ManufacturerDescriptor))
                {
                    ManufacturerDescriptor = mcp2221_dll_m.MCP2221.M_Mcp2221_GetManufacturerDescriptor(m_handle);
                    failed |=Fail;
                }
            }
            else
            {
                // In the closed state the identity reads as zero VID and PID and null strings.
                Vid = 0;
                Pid = 0;
                SerialNumber = null;
                ProductDescriptor = null;
                ManufacturerDescriptor = null;
            }

            return !failed;
        }

        public bool SetVidPid(int vid, int pid)
        {
            if (vid < 0)
                throw new ArgumentException(nameof(vid));
            if (pid < 0)
                throw new ArgumentException(nameof(pid));
            
            // The result reflects only the write; the outcome of the refresh is ignored.
            var status = IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_SetVidPid(m_handle, (uint)vid, (uint)pid));
            // Each of these two calls reads both VID and PID, so the pair is read twice.
            Refresh(nameof(Vid));
            Refresh(nameof(Pid));
            return status;
        }

        public bool SetSerialNumber(string? serialNumber)
        {
            // && short-circuits: enumeration is enabled with 1 only after the descriptor write
            // succeeds.
            var status = IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_SetSerialNumberDescriptor(m_handle, serialNumber)) &&
                         IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_SetSerialNumberEnumerationEnable(m_handle, 1));
            Refresh(nameof(SerialNumber));
            return status;
        }

        public bool SetProductDescriptor(string? productDescriptor)
        {
            var status = IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_SetProductDescriptor(m_handle, productDescriptor));
            Refresh(nameof(ProductDescriptor));
            return status;
        }

        public bool SetManufacturerDescriptor(string? manufacturerDescriptor)
        {
            var status = IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_SetManufacturerDescriptor(m_handle, manufacturerDescriptor));
            Refresh(nameof(ManufacturerDescriptor));
            return status;
        }
        
        /// <summary>
        /// Thin I2C wrapper whose calls return true only for a zero native status.
        /// </summary>
        public class McpI2c : McpUsbBase, IMcpI2c
        {
            private readonly nint m_handle;

            public McpI2c(ref nint handle)
            {
                m_handle = handle;
            }

            public bool SetSpeed(Mcp2221I2cSpeed speed)
            {
                if(speed < 0)
                    throw new ArgumentOutOfRangeException(nameof(speed));
                
                return IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_SetSpeed(m_handle, (uint)speed));
            }

            /// <summary>
            /// The address is narrowed to its low byte, so 0x150 becomes 0x50.
            /// </summary>
            public bool Read(ushort deviceAddress, ref byte[] buffer, uint bytesToRead) =>
                IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_I2cRead(m_handle, bytesToRead, (byte)deviceAddress, 1, buffer));

            public bool Write(ushort deviceAddress, ref byte[] buffer, uint bytesToWrite) =>
                IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_I2cWrite(m_handle, bytesToWrite, (byte)deviceAddress, 1, buffer));
        }

        /// <summary>
        /// ADC calls forward the selector byte and the array unchanged to the native library.
        /// </summary>
        public class McpAdc : McpUsbBase, IMcpAdc
        {
            private readonly nint m_handle;

            public McpAdc(ref nint handle)
            {
                m_handle = handle;
            }

            public bool GetVref(byte whichToGet, ref byte vref) =>
                IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_GetAdcVref(m_handle, whichToGet, ref vref));
            public bool SetVref(byte whichToSet, byte vref) => IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_SetAdcVref(m_handle, whichToSet, vref));
            /// <summary>
            /// Success is judged by the status alone; the array passed in is handed on as it is.
            /// </summary>
            public bool GetData(ref uint[] data) => IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_GetAdcData(m_handle, data));
        }

        /// <summary>
        /// DAC calls forward the selector and value bytes unchanged; vref and value are written
        /// back through ref.
        /// </summary>
        public class McpDac : McpUsbBase, IMcpDac
        {
            private readonly nint m_handle;

            public McpDac(ref nint handle)
            {
                m_handle = handle;
            }

            public bool GetVref(byte whichToGet, ref byte vref) =>
                IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_GetDacVref(m_handle, whichToGet, ref vref));
            public bool SetVref(byte whichToset, byte vref) => IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_SetDacVref(m_handle, whichToset, vref));
            public bool GetValue(byte whichToGet, ref byte value) => IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_GetDacValue(m_handle, whichToGet, ref value));
            public bool SetValue(byte whichToSet, byte value) => IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_SetDacValue(m_handle, whichToSet, value));
        }

        /// <summary>
        /// Applies all three arrays in one native call; the ref parameters are forwarded by value,
        /// so the arrays themselves are never replaced.
        /// </summary>
        public class McpGpio : McpUsbBase, IMcpGpio
        {
            private readonly nint m_handle;

            public McpGpio(ref nint handle)
            {
                m_handle = handle;
            }

            public bool SetSettings(byte whichToSet, ref byte[] pinFunctions, ref byte[] pinDirections, ref byte[] outputValues)
                => IsOk(mcp2221_dll_m.MCP2221.M_Mcp2221_SetGpioSettings(m_handle, whichToSet, pinFunctions, pinDirections, outputValues));
        }
    }
}
