using System.Net;

namespace Gardezo.RtfCore
{
    /// <summary>
    /// Static helpers that build connection strings as semicolon-separated Key=Value pairs, one
    /// helper per link type.
    /// </summary>
    public class RtfConnectionStrings
    {
        /// <summary>
        /// Suggested stream names for each link type; the helpers accept any stream name.
        /// </summary>
        public const string DEFAULT_NAME_USB = "RtfUsb";
        public const string DEFAULT_NAME_SERIAL = "RtfSerial";
        public const string DEFAULT_NAME_TTY = "RtfTty";
        public const string DEFAULT_NAME_PDP = "RtfPdp";
        /// <summary>
        /// Generates a connection string for communicating with the RTF via DB9 serial port
        /// </summary>
        /// <param name="stream">stream name</param>
        /// <param name="portName">the name of the serial port</param>
        /// <param name="debug">enable debugging output</param>
        public static string ComPort(string stream, string portName, bool debug = false)
        {
            // The DB9 serial link is fixed at 115200 baud; the Debug value is written as
            // bool.TrueString or bool.FalseString, never as lowercase.
            return $"Stream={stream};PortName={portName};BaudRate=115200;Debug={(debug?bool.TrueString:bool.FalseString)}";
        }
        /// <summary>
        /// Generates a connection string for communicating with the RTF via TTY device
        /// </summary>
        /// <param name="stream">stream name</param>
        /// <param name="serialNumber">the serial number of the FTDI chip</param>
        /// <param name="deviceFile">the FTDI device file</param>
        /// <param name="debug">enable debugging output</param>
        public static string TtyDevice(string stream, string serialNumber, string deviceFile, bool debug = false)
        {
            // A TTY link selects the device by FTDI serial number and device file and sets no baud
            // rate.
            return $"Stream={stream};SerialNumber={serialNumber};DeviceFile={deviceFile};Debug={(debug?bool.TrueString:bool.FalseString)}";
        }
        /// <summary>
        /// Generates a connection string for communicating with the RTF via a USB port
        /// </summary>
        /// <param name="stream">stream name</param>
        /// <param name="serialNumber">the serial number of the FTDI chip</param>
        /// <param name="debug">enable debugging output</param>
        public static string Usb(string stream, string serialNumber, bool debug = false)
        {
            // VID and PID are fixed so that only this unit's USB device is matched;
            // MainLoopSleepTime_ms=1 keeps the link loop polling at short intervals.
            return $"Stream={stream};VID=8537;PID=2;SerialNumber={serialNumber};BaudRate=115200;MainLoopSleepTime_ms=1;Debug={(debug?bool.TrueString:bool.FalseString)}";
        }
        /// <summary>
        /// Generates a connection string for communicating with the RTF via PDP ethernet port
        /// </summary>
        /// <param name="stream">stream name</param>
        /// <param name="host">host</param>
        /// <param name="port">port number</param>
        /// <param name="debug">enable debugging output</param>
        public static string Pdp(string stream, IPAddress host, int port, bool debug = false)
        {
            // The host is written with IPAddress.ToString(), so an IPv6 address appears in its
            // colon form inside the string.
            return $"Stream={stream};Host={host};Port={port};MainLoopSleepTime_ms=1;Debug={(debug?bool.TrueString:bool.FalseString)}";
        }
    }
}
