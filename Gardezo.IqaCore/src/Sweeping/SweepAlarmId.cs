/*
 * Sweep alarms as one-bit flags that combine by bitwise OR, where None = 0 means no alarm is set.
 */
namespace Gardezo.IqaCore.Sweeping;

using System;

[Flags]
public enum SweepAlarmId
{
    None                 = 0x0000_0000,
    RxPowerNotCalibrated = 0x0000_0001,
    RxAttenuatorChanging = 0x0000_0002,
    RxPowerResampling    = 0x0000_0004,
    TxPowerNotCalibrated = 0x0000_0008,
    TxPowerOutOfRange    = 0x0000_0010
}
