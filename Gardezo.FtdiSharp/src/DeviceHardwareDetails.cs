/*
 * Returns the PnP instance id of a device's parent in three steps: CM_Locate_DevNodeW turns the
 * given id into a device instance handle, CM_Get_Parent finds the parent's handle, and
 * CM_Get_Device_IDW reads the parent's id string. Any configuration manager result other than
 * CR_SUCCESS becomes an FTDIException naming the step and its code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Gardezo.FtdiSharp
{
    /// <summary>
    /// Plug-and-play details of one device, read from the Windows configuration manager
    /// (cfgmgr32). Elsewhere Get throws, as it does for an unknown device.
    /// </summary>
    public class DeviceHardwareDetails
    {
        private const int CR_SUCCESS = 0;
        private const int MAX_DEVICE_ID_LEN = 200;

        public string ParentPnpDeviceId { get; private set; }

        public static DeviceHardwareDetails Get(string pnpDeviceId)
        {
            if (string.IsNullOrEmpty(pnpDeviceId))
                throw new ArgumentException("No PnP device id", nameof(pnpDeviceId));
            // Checked before any cfgmgr32 call, so no call reaches cfgmgr32.dll on other
            // platforms.
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Device hardware details need the Windows configuration manager.");

            int result = CM_Locate_DevNodeW(out uint devInst, pnpDeviceId, 0);
            if (result != CR_SUCCESS)
                throw new FTDIException($"Device {pnpDeviceId} not found (CM_Locate_DevNode: {result})");

            result = CM_Get_Parent(out uint parentInst, devInst, 0);
            if (result != CR_SUCCESS)
                throw new FTDIException($"Device {pnpDeviceId} has no parent (CM_Get_Parent: {result})");

            // Room for a device id of the configuration manager's maximum length plus its
            // terminating null; Capacity is passed as the buffer length.
            var parentId = new StringBuilder(MAX_DEVICE_ID_LEN + 1);
            result = CM_Get_Device_IDW(parentInst, parentId, parentId.Capacity, 0);
            if (result != CR_SUCCESS)
                throw new FTDIException($"Parent of device {pnpDeviceId} has no id (CM_Get_Device_ID: {result})");

            // Only the parent id is filled in, read from the buffer up to its terminating null.
            return new DeviceHardwareDetails { ParentPnpDeviceId = parentId.ToString() };
        }

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out uint pdnDevInst, string pDeviceID, int ulFlags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, int ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_IDW(uint dnDevInst, StringBuilder buffer, int bufferLen, int ulFlags);
    }
}
