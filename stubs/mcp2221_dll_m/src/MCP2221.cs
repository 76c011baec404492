// Stand-in for Microchip's MCP2221 managed DLL (mcp2221_dll_m.dll, class MCP2221 over the native
// USB-to-I2C bridge library). The chips can't be reached here: no device is ever found. Opening
// reports E_ERR_DEVICE_NOT_FOUND (-103) and every call on a handle reports E_ERR_INVALID_HANDLE (-3),
// each also through M_Mcp2221_GetLastError. Only the members the project calls are here.
using System;

namespace mcp2221_dll_m
{
    public static class MCP2221
    {
        private const int E_ERR_INVALID_HANDLE = -3;
        private const int E_ERR_DEVICE_NOT_FOUND = -103;

        /// <summary>
        /// Outcome of the last call made on this thread.
        /// </summary>
        [ThreadStatic]
        private static int s_lastError;

        private static int Fail(int error) => s_lastError = error;

        public static int M_Mcp2221_GetLastError() => s_lastError;

        /// <summary>
        /// Looks for the chip with this VID, PID and serial: none is attached.
        /// </summary>
        public static IntPtr M_Mcp2221_OpenBySN(uint vid, uint pid, string serialNo)
        {
            Fail(E_ERR_DEVICE_NOT_FOUND);
            return new IntPtr(-1);
        }

        public static int M_Mcp2221_Close(IntPtr handle) => Fail(E_ERR_INVALID_HANDLE);

        public static int M_Mcp2221_GetVidPid(IntPtr handle, ref uint vid, ref uint pid) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_SetVidPid(IntPtr handle, uint vid, uint pid) => Fail(E_ERR_INVALID_HANDLE);

        public static string M_Mcp2221_GetSerialNumberDescriptor(IntPtr handle)
        {
            Fail(E_ERR_INVALID_HANDLE);
            return null;
        }

        public static string M_Mcp2221_GetProductDescriptor(IntPtr handle)
        {
            Fail(E_ERR_INVALID_HANDLE);
            return null;
        }

        public static string M_Mcp2221_GetManufacturerDescriptor(IntPtr handle)
        {
            Fail(E_ERR_INVALID_HANDLE);
            return null;
        }

        public static int M_Mcp2221_SetSerialNumberDescriptor(IntPtr handle, string serialNumber) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_SetSerialNumberEnumerationEnable(IntPtr handle, byte enable) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_SetProductDescriptor(IntPtr handle, string productDescriptor) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_SetManufacturerDescriptor(IntPtr handle, string manufacturerDescriptor) => Fail(E_ERR_INVALID_HANDLE);

        public static int M_Mcp2221_SetSpeed(IntPtr handle, uint speed) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_I2cRead(IntPtr handle, uint bytesToRead, byte slaveAddress, byte use7bitAddress, byte[] i2cRxData) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_I2cWrite(IntPtr handle, uint bytesToWrite, byte slaveAddress, byte use7bitAddress, byte[] i2cTxData) => Fail(E_ERR_INVALID_HANDLE);

        public static int M_Mcp2221_GetAdcVref(IntPtr handle, byte whichToGet, ref byte vref) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_SetAdcVref(IntPtr handle, byte whichToSet, byte vref) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_GetAdcData(IntPtr handle, uint[] adcDataArray) => Fail(E_ERR_INVALID_HANDLE);

        public static int M_Mcp2221_GetDacVref(IntPtr handle, byte whichToGet, ref byte vref) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_SetDacVref(IntPtr handle, byte whichToSet, byte vref) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_GetDacValue(IntPtr handle, byte whichToGet, ref byte dacValue) => Fail(E_ERR_INVALID_HANDLE);
        public static int M_Mcp2221_SetDacValue(IntPtr handle, byte whichToSet, byte dacValue) => Fail(E_ERR_INVALID_HANDLE);

        public static int M_Mcp2221_SetGpioSettings(IntPtr handle, byte whichToSet, byte[] pinFunctions, byte[] pinDirections, byte[] outputValues) => Fail(E_ERR_INVALID_HANDLE);
    }
}
