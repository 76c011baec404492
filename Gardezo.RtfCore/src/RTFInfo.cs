/*
 * Copies a device status reading from the protocol Info message into public fields, casting the
 * alarm and reset values to their enums.
 */
using Gardezo.RtfCore.Protoman.Rtf;

namespace Gardezo.RtfCore
{
    using Gardezo.RTFCore;

    public class RTFInfo
    {
        internal RTFInfo(Info info)
        {
            Ready = info.Ready;
            Voltage12V = info.Voltage12V;
            PollInterval = info.PollInterval;
            Alarms = (RTFAlarmID)info.Alarms;
            Resets = (RTFResetID)info.Resets;
            // Temp arrives in tenths, so 253 becomes 25.3.
            Temperature = (float)info.Temp / 10.0f;
        }
        public bool Ready;
        public ushort Voltage12V;
        public uint PollInterval;
        public RTFAlarmID Alarms;
        public RTFResetID Resets;
        public float Temperature;
    }
}
