/*
 * Describes one RTF unit: serial, model, power state, USB or IP mode, address and port, and the
 * USB device IDs that RtfManager fills in.
 */
namespace Gardezo.BpimCore.Dtp
{
    public class RtfModule
    {
        public string SerialNumber;
        public string Model;
        public State Status;
        public string IpAddress;
        public string Port;
        public RtfMode Mode;
        public string RtfDeviceId;
        public string RtfParentPnpId;

        /// <summary>
        /// Sets Mode to USB and leaves IpAddress and Port null. RtfManager sets them to empty
        /// strings for USB units.
        /// </summary>
        public RtfModule(string serialNumber, string model)
        {
            this.SerialNumber = serialNumber;
            this.Model = model;
            this.Mode = RtfMode.USB;
        }

        /// <summary>
        /// Sets Mode to IP together with the address and port.
        /// </summary>
        public RtfModule(string serialNumber, string model, string ipAddress, string port)
        {
            this.SerialNumber = serialNumber;
            this.Model = model;
            IpAddress = ipAddress;
            Port = port;
            this.Mode = RtfMode.IP;
        }
        public enum RtfMode
        {
            USB = 0,
            IP,            
        }

        public enum State
        {
            Disconnected = 0,
            PowerDisconnected = 1,
            PowerFail = 2,
            PowerOn = 3,
        }
    }
}
