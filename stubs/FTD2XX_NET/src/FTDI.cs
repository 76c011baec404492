// Stand-in for FTDI's D2XX .NET wrapper (FTD2XX_NET.dll, class FTDI over the native ftd2xx driver).
// The driver and its devices can't be had here: this class finds no device. The device count is 0,
// the device list stays empty, every open answers FT_DEVICE_NOT_FOUND and every call on the
// (never opened) handle answers FT_INVALID_HANDLE. Only the members the project calls are here.
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        /// <summary>
        /// Driver status codes, in the driver's order (callers cast them to their own mirror enum).
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_NOT_SUPPORTED,
            FT_OTHER_ERROR
        }

        /// <summary>
        /// Event masks for SetEventNotification.
        /// </summary>
        public class FT_EVENTS
        {
            public const uint FT_EVENT_RXCHAR = 0x00000001;
        }

        /// <summary>
        /// One entry of the driver's device list; ID is the vendor id in the upper 16 bits and the
        /// product id in the lower 16.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public uint ID;
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string SerialNumber = "";
            public string Description = "";
            public string Manufacturer = "";
            public string ManufacturerID = "";
        }

        /// <summary>
        /// No device is ever opened.
        /// </summary>
        public bool IsOpen => false;

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 0;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Fills the first entries of devicelist with the attached devices: there are none.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            return devicelist == null ? FT_STATUS.FT_INVALID_ARGS : FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber) => FT_STATUS.FT_DEVICE_NOT_FOUND;
        public FT_STATUS OpenByIndex(uint index) => FT_STATUS.FT_DEVICE_NOT_FOUND;

        /// <summary>
        /// Nothing is open, so there is nothing to close.
        /// </summary>
        public FT_STATUS Close() => FT_STATUS.FT_OK;

        public FT_STATUS CyclePort() => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS SetBaudRate(uint baudRate) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS SetDTR(bool enable) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS SetRTS(bool enable) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS SetLatency(byte latency) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS InTransferSize(uint inTransferSize) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS SetCharacters(byte eventChar, bool eventCharEnable, byte errorChar, bool errorCharEnable) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS SetBitMode(byte mask, byte bitMode) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS GetPinStates(ref byte bitMode) => FT_STATUS.FT_INVALID_HANDLE;
        public FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle) => FT_STATUS.FT_INVALID_HANDLE;

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            rxQueue = 0;
            return FT_STATUS.FT_INVALID_HANDLE;
        }
    }
}
