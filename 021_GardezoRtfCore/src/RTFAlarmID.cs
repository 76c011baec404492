using System;

namespace Gardezo.RtfCore
{
    /// <summary>
    /// Alarm bits of the protocol poll, so raw alarm bytes can be cast directly.
    /// </summary>
    [Flags]
    public enum RTFAlarmID
    {
        None = 0,
        IQA12vLow = 0x01,
        IQA12vHigh = 0x02,
        SwitchFail = 0x04,
    }
}
