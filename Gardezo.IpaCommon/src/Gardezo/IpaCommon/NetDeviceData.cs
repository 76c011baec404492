/*
 * Describes one network interface by its name, its IP and MAC address strings, and whether it is
 * up.
 */
using System;


namespace Gardezo.IpaCommon
{
    [Serializable]
    public class NetDeviceData
    {
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public bool Up { get; set; }

        public NetDeviceData()
        {
        }
    }
}
