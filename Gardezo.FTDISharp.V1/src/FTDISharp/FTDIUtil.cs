using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using FTD2XX_NET;

namespace Gardezo.FTDISharp
{
    /// <summary>
    /// Device list and port cycling of the FTDI driver (handed on to Gardezo.FtdiSharp's FTDIUtil),
    /// and the EEPROM writes of the FTDI configuration dialog.
    /// </summary>
    public static class FTDIUtil
    {
        public class DeviceInfo
        {
            public string SerialNumber;
            public string Description;
        }

        public static List<DeviceInfo> GetDeviceList()
        {
            return GetDeviceList(-1);
        }

        /// <summary>
        /// Devices whose driver id (vendor id in the upper 16 bits, product id in the lower 16)
        /// equals deviceId; a negative deviceId lists every device.
        /// </summary>
        public static List<DeviceInfo> GetDeviceList(int deviceId)
        {
            return Gardezo.FtdiSharp.FTDIUtil.GetDeviceList(deviceId).ConvertAll(
                d => new DeviceInfo { SerialNumber = d.SerialNumber, Description = d.Description });
        }

        public static bool CycleUSBPort(string serialNumber)
        {
            return Gardezo.FtdiSharp.FTDIUtil.CycleUSBPort(serialNumber);
        }

        /// <summary>
        /// Writes a new serial number into the device's EEPROM; the device then re-enumerates under
        /// it.
        /// </summary>
        public static void SetSerialNumber(string serialNumber, string newSerialNumber)
        {
            FTUSB ftusb = FTUSB.CreateBySerialNumber(serialNumber);
            ftusb.Open();
            try
            {
                ftusb.SetSerialNumber(newSerialNumber);
            }
            finally
            {
                ftusb.Close();
            }
        }

        /// <summary>
        /// Applies an XML configuration to the device's EEPROM: each element under the root names
        /// an EEPROM field and holds its value. The arguments that are not null or empty replace
        /// the file's serial number, description, manufacturer and manufacturer id. The port is
        /// cycled afterwards so the device re-enumerates with the new settings.
        /// </summary>
        public static void ConfigureFTDI(string serialNumber, string configurationFile, string newSerialNumber,
            string description, string manufacturer, string manufacturerId)
        {
            XElement configuration = XDocument.Load(configurationFile).Root;

            FTDI ftdi = new FTDI();
            Check(ftdi.OpenBySerialNumber(serialNumber), "FT_OpenEx", serialNumber);
            try
            {
                FTDI.FT232R_EEPROM_STRUCTURE eeprom = new FTDI.FT232R_EEPROM_STRUCTURE();
                Check(ftdi.ReadFT232REEPROM(eeprom), "FT_ReadEEPROM", serialNumber);

                foreach (XElement element in configuration.Elements())
                {
                    FieldInfo field = typeof(FTDI.FT232R_EEPROM_STRUCTURE).GetField(element.Name.LocalName);
                    if (field == null)
                        throw new FTDIException("Unknown FTDI configuration item: " + element.Name.LocalName);
                    field.SetValue(eeprom, Convert.ChangeType(element.Value.Trim(), field.FieldType, CultureInfo.InvariantCulture));
                }

                if (!String.IsNullOrEmpty(newSerialNumber))
                    eeprom.SerialNumber = newSerialNumber;
                if (!String.IsNullOrEmpty(description))
                    eeprom.Description = description;
                if (!String.IsNullOrEmpty(manufacturer))
                    eeprom.Manufacturer = manufacturer;
                if (!String.IsNullOrEmpty(manufacturerId))
                    eeprom.ManufacturerID = manufacturerId;

                Check(ftdi.WriteFT232REEPROM(eeprom), "FT_WriteEEPROM", serialNumber);
                Check(ftdi.CyclePort(), "FT_CyclePort", serialNumber);
            }
            finally
            {
                ftdi.Close();
            }
        }

        private static void Check(FTDI.FT_STATUS status, string functionName, string serialNumber)
        {
            if (status != FTDI.FT_STATUS.FT_OK)
                throw new FTDIException(String.Format("Error {0} in function {1}. (USB serial number: {2})",
                    status, functionName, serialNumber));
        }
    }
}
