/*
 * Describes one alarm raised by a transceiver subsystem (firmware, transmitter, receiver or
 * synthesizer) as a type, a numeric code and an associated Alarm value. The base class turns type
 * and code into a severity. Each subclass builds a readable name from the code through its own
 * enum and reports which signal path (Tx1, Tx2 or receive) the alarm belongs to. AlarmEventArgs
 * carries one definition to event subscribers.
 */
using Gardezo.IqaCore;
using System;
using Alarm = Gardezo.Platform.Pim.Alarm;
using TransmitterID = Gardezo.Platform.Pim.TransmitterID;

namespace Gardezo.BpimCore.Transceiver;

public class AlarmDefinition
{
    public AlarmDefinition(AlarmType type, ulong code, Alarm alarm)
    {
        Type = type;
        Code = code;
        Alarm = alarm;
    }

    public AlarmType Type { get; private set; }

    public ulong Code { get; set; }

    public Alarm Alarm { get; set; }

    /// <summary>
    /// Severity depends only on Type and Code. Firmware alarms are always Info. Transmitter and
    /// synthesizer alarms are Error for any nonzero code and Info for zero. Receiver code 2 or
    /// above is Error, code 1 is Invalid and 0 is Info. Any other type is Critical. For example, a
    /// receiver alarm with code 1 yields Invalid.
    /// </summary>
    public AlarmLevel AlarmLevel
    {
        get
        {
            switch (Type)
            {
                case AlarmType.Firmware:
                    return AlarmLevel.Info;
                case AlarmType.Tx:
                    if (Code >= 0x2000000000000000UL)
                    {
                        return AlarmLevel.Error;
                    }
                    if (Code >= 0x1000000000000000UL)
                    {
                        return AlarmLevel.Error;
                    }
                    if (Code >= 0x0001000000000000UL)
                    {
                        return AlarmLevel.Error;
                    }
                    if (Code >= 0x100000000UL)
                    {
                        return AlarmLevel.Error;
                    }
                    if (Code >= 0x40000000UL)
                    {
                        return AlarmLevel.Error;
                    }
                    if (Code >= 0x80000000UL)
                    {
                        return AlarmLevel.Error;
                    }
                    if (Code > 0UL)
                    {
                        return AlarmLevel.Error;
                    }
                    return AlarmLevel.Info;
                case AlarmType.Rx:
                    if (Code >= 2UL)
                    {
                        return AlarmLevel.Error;
                    }
                    if (Code >= 1UL)
                    {
                        return AlarmLevel.Invalid;
                    }
                    return AlarmLevel.Info;
                case AlarmType.Synth:
                    if (Code >= 4UL)
                    {
                        return AlarmLevel.Error;
                    }
                    if (Code >= 2UL)
                    {
                        return AlarmLevel.Error;
                    }
                    if (Code >= 1UL)
                    {
                        return AlarmLevel.Error;
                    }
                    return AlarmLevel.Info;
                default:
                    return AlarmLevel.Critical;
            }
        }
    }

    /// <summary>
    /// The base getters return null and false, and only the subclasses supply real values, so code
    /// that reads Name should expect null from a plain AlarmDefinition.
    /// </summary>
    public virtual string Name { get; }

    public virtual bool IsTx1 { get; }

    public virtual bool IsTx2 { get; }

    public virtual bool IsRx { get; }
}

public class SynthAlarmDefinition : AlarmDefinition
{
    public SynthAlarmDefinition(SynthId id, ulong code, Alarm alarm) : base(AlarmType.Synth, code, alarm)
    {
        SynthId = id;
    }

    public SynthId SynthId { get; set; }

    /// <summary>
    /// Produces text such as "Synth Tx1 &lt;alarm&gt;", with the code shown through SynthAlarmId; a
    /// code with no matching enum member prints as its number.
    /// </summary>
    public override string Name => string.Join(" ", "Synth", SynthId, (SynthAlarmId)Code);

    public override bool IsTx1 => SynthId == SynthId.Tx1;

    public override bool IsTx2 => SynthId == SynthId.Tx2;

    /// <summary>
    /// Both receive local oscillators count as receive-path alarms; any other synth id reports
    /// false here.
    /// </summary>
    public override bool IsRx => SynthId == SynthId.RxLo1 || SynthId == SynthId.RxLo2;
}

public class TxAlarmDefinition : AlarmDefinition
{
    /// <summary>
    /// Selects which pair of names replaces codes 1 and 2 in Name.
    /// </summary>
    private readonly bool m_oemHpa;

    public TxAlarmDefinition(TransmitterID id, ulong code, Alarm alarm, bool oemHpa) : base(AlarmType.Tx, code, alarm)
    {
        TransmitterId = id;
        m_oemHpa = oemHpa;
    }

    public TransmitterID TransmitterId { get; set; }

    public override string Name
    {
        get
        {
            // Starts from the TransmitterAlarmId name, and only codes 1 and 2 are renamed below,
            // depending on m_oemHpa. For example, code 2 on Tx1 gives "Transmitter Tx1 FanFail"
            // with m_oemHpa set and "Transmitter Tx1 IDS2HighPreAmp" without it.
            string alarmName = ((TransmitterAlarmId)Code).ToString();
            if (m_oemHpa)
            {
                switch (Code)
                {
                    case 1:
                        alarmName = "OverCurrent";
                        break;
                    case 2:
                        alarmName = "FanFail";
                        break;
                }
            }
            else
            {
                switch (Code)
                {
                    case 1:
                        alarmName = "IDS2LowPreAmp";
                        break;
                    case 2:
                        alarmName = "IDS2HighPreAmp";
                        break;
                }
            }
            return string.Join(" ", "Transmitter", TransmitterId, alarmName);
        }
    }

    public override bool IsTx1 => TransmitterId == TransmitterID.Tx1;

    public override bool IsTx2 => TransmitterId == TransmitterID.Tx2;

    public override bool IsRx => false;
}

public class FirmwareAlarmDefinition : AlarmDefinition
{
    public FirmwareAlarmDefinition(ulong code, Alarm alarm) : base(AlarmType.Firmware, code, alarm)
    {
    }

    /// <summary>
    /// Firmware alarm names come straight from IqaAlarmId with no subsystem prefix, and these
    /// alarms belong to no signal path.
    /// </summary>
    public override string Name => ((IqaAlarmId)Code).ToString();

    public override bool IsTx1 => false;

    public override bool IsTx2 => false;

    public override bool IsRx => false;
}

public class RxAlarmDefinition : AlarmDefinition
{
    public RxAlarmDefinition(ulong code, Alarm alarm) : base(AlarmType.Rx, code, alarm)
    {
    }

    public override string Name => string.Join(" ", "Receiver", (ReceiverAlarmId)Code);

    public override bool IsTx1 => false;

    public override bool IsTx2 => false;

    /// <summary>
    /// Every receiver alarm is attributed to the receive path.
    /// </summary>
    public override bool IsRx => true;
}

public class AlarmEventArgs : EventArgs
{
    public AlarmEventArgs(AlarmDefinition alarmDefinition)
    {
        AlarmDefinition = alarmDefinition;
    }

    public AlarmDefinition AlarmDefinition { get; private set; }
}
