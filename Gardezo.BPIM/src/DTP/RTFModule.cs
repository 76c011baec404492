/*
 * Plain data record for one RTF unit, filled in by the manager. It holds identity, connection
 * details, a mode and a state, with no behaviour of its own.
 */
using Mirotix.Platform;



namespace Gardezo.BPIM.DTP
{
    public class RTFModule
    {
        public string SerialNumber;
        public string Model;
        /// <summary>
        /// Neither constructor sets this, so it starts as Disconnected, the enum's first value.
        /// </summary>
        public State Status;
        public string IPaddress;
        public string Port;
        public RTFMode Mode;

        public string RTFDeviceId;
        public string RTFParentPnpID;
      

        public enum State
        {
            Disconnected,
            PowerDisconnected,
            PowerFail,
            PowerOn,
        }
        public enum RTFMode
        {
            USB,
            IP,
            CABLE_FROM_RTF
        }
        public RTFModule(string serialNumber, string model)
        {
            SerialNumber = serialNumber;
            Model = model;
            Mode = RTFMode.USB;

        }

        /// <summary>
        /// Sets Mode to IP, whereas the two-argument constructor sets USB.
        /// </summary>
        public RTFModule(string serialNumber, string model, string ipaddress, string port)
        {
            SerialNumber = serialNumber;
            Model = model;
            IPaddress = ipaddress;
            Port = port;
            Mode = RTFMode.IP;

        }

    }
}
