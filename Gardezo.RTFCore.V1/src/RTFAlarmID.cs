/*
 * Flag enumeration mirroring the protocol alarm bits, with None meaning no alarm.
 */
namespace Gardezo.RTFCore
{
    using ProtoMan.RTF;
    using System;

    [Flags]
    public enum RTFAlarmID
    {
        None = 0,
        IQA12vLow = (int)AlarmFlags.IQA12vLow,
        IQA12vHigh = (int)AlarmFlags.IQA12vHigh,
        SwitchFail = (int)AlarmFlags.SwitchFail,
    }
}
