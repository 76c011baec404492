/*
 * Builds connection strings as semicolon-separated Key=Value pairs for four kinds of link: a named
 * COM port, two USB forms chosen by serial number, and a network host and port. Every form
 * includes the Stream value, MainLoopSleepTime_ms=1, and Debug written as True or False. The COM
 * and USB forms default to 115200 baud. IbaUsb adds fixed VID and PID values, while BpimUsb sends
 * VID=-1 and no PID. The DEFAULT_NAME constants give stock stream names.
 */
#nullable enable

using System.Net;

namespace Gardezo.IqaCore
{
    public class IqaConnectionStrings
    {
        public const string DEFAULT_NAME_USB = "IqaUsb";
        public const string DEFAULT_NAME_SERIAL = "IqaSerial";
        public const string DEFAULT_NAME_PDP = "IqaPdp";

        public static string ComPort(string stream, string portName, int baudRate = 115200, bool debug = false)
        {
            return $"Stream={stream};PortName={portName};BaudRate={baudRate};MainLoopSleepTime_ms=1;Debug={(debug ? bool.TrueString : bool.FalseString)}";
        }

        public static string IbaUsb(string stream, string serialNumber, int baudRate = 115200, bool debug = false)
        {
            return $"Stream={stream};VID={8537};PID={6};SerialNumber={serialNumber};BaudRate={baudRate};MainLoopSleepTime_ms=1;Debug={(debug ? bool.TrueString : bool.FalseString)}";
        }

        public static string BpimUsb(string stream, string serialNumber, int baudRate = 115200, bool debug = false)
        {
            return $"Stream={stream};VID=-1;SerialNumber={serialNumber};BaudRate={baudRate};MainLoopSleepTime_ms=1;Debug={(debug ? bool.TrueString : bool.FalseString)}";
        }

        public static string IqaPdp(string stream, IPAddress host, int port, bool debug = false)
        {
            return $"Stream={stream};Host={host};Port={port};MainLoopSleepTime_ms=1;Debug={(debug ? bool.TrueString : bool.FalseString)}";
        }
    }
}
