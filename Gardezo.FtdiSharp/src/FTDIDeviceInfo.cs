/*
 * Reads a USB device instance id such as "USB\VID_2159&PID_0004\ABC123" and takes the vendor id,
 * product id and serial number from it. It then sorts the device into a DEVICE_TYPE, using the
 * vendor and product ids first and the driver's product description after that. The monitor builds
 * one of these for each device it finds by scan or by insertion event.
 */
using System;
using System.Management;

namespace Gardezo.FtdiSharp
{
    public class FTDIDeviceInfo
    {
        public string DeviceId;
        public string ParentPnpID;
        public string Description;
        public string ProductDescription;
        public string SerialNumber;
        public int VID;
        public int PID;
        /// <summary>
        /// Stays UNKNOWN unless the constructor matches a known vendor and product pair or an "SI-"
        /// product description.
        /// </summary>
        public FTDIDevices.DEVICE_TYPE DeviceType = FTDIDevices.DEVICE_TYPE.UNKNOWN;
            
        public FTDIDeviceInfo(string deviceId, string description, string productDescription, string deviceParentId)
        {
            DeviceId = deviceId;
            Description = description;
            ProductDescription = productDescription;
            ParentPnpID = deviceParentId;
            VID = 0;
            PID = 0;

            /* Set VID and PID */
            if (deviceId.Contains("VID_"))
            {
                // Reads the four characters after "VID_" as hex. For
                // "USB\VID_2159&PID_0004\ABC123", IndexOf gives 4, so the substring starts at 8
                // and yields "2159", which is 0x2159. Non-hex characters or fewer than four
                // remaining characters make Convert or Substring throw out of the constructor.
                VID = Convert.ToInt32(deviceId.Substring(deviceId.IndexOf("VID_") + 4, 4), 16);
            }

            if (deviceId.Contains("PID_"))
            {
                PID = Convert.ToInt32(deviceId.Substring(deviceId.IndexOf("PID_") + 4, 4), 16);
            }

            /* Get serial number */
            var serial = deviceId.Split('\\');
            // The example id splits into "USB", "VID_2159&PID_0004" and "ABC123", so the serial is
            // "ABC123". With two or fewer parts, SerialNumber stays null.
            if (serial.Length > 2) // First two parts should be, <Bus>\<Vid_ProdId> and 3'rd part could be a serial number
                SerialNumber = serial[2];

            /* Key devices on VID and PID */
            if (VID == 0x2159)
            {
                // Any other product id under this vendor stays UNKNOWN, even if the description
                // starts with "SI-".
                switch (PID)
                {
                    case 0x2:
                        DeviceType = FTDIDevices.DEVICE_TYPE.RTF;
                        break;
                    case 0x4:
                        DeviceType = FTDIDevices.DEVICE_TYPE.BPIM_F_TR;
                        break;
                    case 0x5:
                        DeviceType = FTDIDevices.DEVICE_TYPE.IVA;
                        break;
                    case 0x6:
                        DeviceType = FTDIDevices.DEVICE_TYPE.IBA;
                        break;
                    case 0x7:
                        DeviceType = FTDIDevices.DEVICE_TYPE.AISG_MODEM;
                        break;
                    case 0x9:
                        DeviceType = FTDIDevices.DEVICE_TYPE.IWA;
                        break;
                    default:
                        DeviceType = FTDIDevices.DEVICE_TYPE.UNKNOWN;
                        break;
                }
            }
            else if (!string.IsNullOrEmpty(ProductDescription) && (ProductDescription.ToUpper().StartsWith("SI-")))
            {
                // ToUpper makes the "SI-" check case-insensitive. The description here is the one
                // the FTDI driver reported, and it is empty when the caller found no driver match.
                DeviceType = FTDIDevices.DEVICE_TYPE.BPIM_E_TR;
            }
            else
                DeviceType = FTDIDevices.DEVICE_TYPE.UNKNOWN;
        }
    }
}
