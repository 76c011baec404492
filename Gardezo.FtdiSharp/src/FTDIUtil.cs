using System;
using System.Collections.Generic;
using FTD2XX_NET;

namespace Gardezo.FtdiSharp
{
    /// <summary>
    /// Queries of the FTDI driver's device list, and port cycling by serial number.
    /// </summary>
    public static class FTDIUtil
    {
        public class DeviceInfo
        {
            public string SerialNumber;
            public string Description;
        }

        /// <summary>
        /// All FTDI devices the driver lists.
        /// </summary>
        public static List<DeviceInfo> GetDeviceList()
        {
            return GetDeviceList(-1);
        }

        /// <summary>
        /// FTDI devices whose driver id (vendor id in the upper 16 bits, product id in the lower
        /// 16, e.g. 0x21590006) equals deviceId; a negative deviceId lists every device.
        /// </summary>
        public static List<DeviceInfo> GetDeviceList(int deviceId)
        {
            var devices = new List<DeviceInfo>();
            var ftdi = new FTDI();

            uint count = 0;
            FTDI.FT_STATUS status = ftdi.GetNumberOfDevices(ref count);
            if (status != FTDI.FT_STATUS.FT_OK)
                throw new FTDIException($"Error {status} in function FT_CreateDeviceInfoList.");

            if (count == 0)
                return devices;

            var nodes = new FTDI.FT_DEVICE_INFO_NODE[count];
            status = ftdi.GetDeviceList(nodes);
            if (status != FTDI.FT_STATUS.FT_OK)
                throw new FTDIException($"Error {status} in function FT_GetDeviceInfoList.");

            foreach (var node in nodes)
            {
                if (node == null)
                    continue;

                if (deviceId < 0 || node.ID == (uint)deviceId)
                {
                    devices.Add(new DeviceInfo
                    {
                        // A device whose driver is still loading lists empty strings.
                        SerialNumber = node.SerialNumber ?? "",
                        Description = node.Description ?? ""
                    });
                }
            }

            return devices;
        }

        /// <summary>
        /// Makes the device with this serial number leave and re-enter the USB bus, as a replug
        /// would. Returns false when the device can't be opened or cycled.
        /// </summary>
        public static bool CycleUSBPort(string serialNumber)
        {
            Console.WriteLine("[FTDIUtil] CycleUSBPort - " + serialNumber);

            var ftdi = new FTDI();
            FTDI.FT_STATUS status = ftdi.OpenBySerialNumber(serialNumber);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("[FTDIUtil] CycleUSBPort - Error {0} opening {1}", status, serialNumber);
                return false;
            }

            status = ftdi.CyclePort();
            ftdi.Close();
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("[FTDIUtil] CycleUSBPort - Error {0} cycling {1}", status, serialNumber);
                return false;
            }

            return true;
        }
    }
}
