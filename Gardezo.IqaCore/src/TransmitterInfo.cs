/*
 * Holds a status snapshot of one transmitter, from raw readings and derived power to FET details
 * and alarms. Public code only reads it, while code in this assembly creates it and fills each
 * value through internal setters.
 */
namespace Gardezo.IqaCore;
using Gardezo.Platform.Pim;
using System.Collections.Generic;
using System.Collections.ObjectModel;

public class TransmitterInfo : CoreEvent
{
    private readonly TransmitterID m_id;

    private byte m_cacheNumber;
    private OemHpaInfo m_oemHpa;
    private TxState m_state;

    private ushort m_rawPower_mV;
    /// <summary>
    /// Nullable, unlike the raw reading above, so the dBm value can be absent while a raw millivolt
    /// reading is still held.
    /// </summary>
    private double? m_power_dBm;

    /// <summary>
    /// A signed byte limits temperatures to -128 through 127 degrees.
    /// </summary>
    private sbyte m_temperature_degC;
    private TransmitterAlarmId m_alarmFlags;
    private bool m_alarmsChanged;

    private ushort m_attenuatorValue_mV;
    private ushort m_attenuatorFeedback_mV;
    private ushort m_preAmpLevel_mV;
    private ushort m_preAmp1Bias_mV;
    private ushort m_preAmp2Bias_mV;

    private double m_frequency_kHz;
    /// <summary>
    /// Both dictionaries start as read-only wrappers over new empty dictionaries. Readers therefore
    /// see empty maps rather than null until the internal setters replace them.
    /// </summary>
    private ReadOnlyDictionary<FETID, FetInfo> m_fets = new((new Dictionary<FETID, FetInfo>()));
    private ReadOnlyDictionary<TransmitterAlarmId, Alarm> m_alarms = new((new Dictionary<TransmitterAlarmId, Alarm>()));

    internal TransmitterInfo(TransmitterID id, byte cacheNumber)
    {
        m_id = id;
        m_cacheNumber = cacheNumber;
    }

    public TransmitterID ID => m_id;

    public byte CacheNumber { get => m_cacheNumber; internal set => m_cacheNumber = value; }

    public ReadOnlyDictionary<FETID, FetInfo> FET { get => m_fets; internal set => m_fets = value; }

    public OemHpaInfo OemHpa { get => m_oemHpa; internal set => m_oemHpa = value; }

    public TxState State { get => m_state; internal set => m_state = value; }

    public ushort RawPower_mV { get => m_rawPower_mV; internal set => m_rawPower_mV = value; }

    public double? Power_dBm { get => m_power_dBm; internal set => m_power_dBm = value; }

    public sbyte Temperature_degC { get => m_temperature_degC; internal set => m_temperature_degC = value; }

    /// <summary>
    /// Internal only: outside code sees alarms through the Alarms dictionary, which is keyed by the
    /// same alarm id type.
    /// </summary>
    internal TransmitterAlarmId AlarmFlags { get => m_alarmFlags; set => m_alarmFlags = value; }

    public ReadOnlyDictionary<TransmitterAlarmId, Alarm> Alarms { get => m_alarms; internal set => m_alarms = value; }

    /// <summary>
    /// This class never resets the flag by itself. It holds whatever internal code last set.
    /// </summary>
    public bool AlarmsChanged { get => m_alarmsChanged; internal set => m_alarmsChanged = value; }

    public ushort AttenuatorValue_mV { get => m_attenuatorValue_mV; internal set => m_attenuatorValue_mV = value; }

    public ushort AttenuatorFeedback_mV { get => m_attenuatorFeedback_mV; internal set => m_attenuatorFeedback_mV = value; }

    public ushort PreAmpLevel_mV { get => m_preAmpLevel_mV; internal set => m_preAmpLevel_mV = value; }

    public ushort PreAmp1Bias_mV { get => m_preAmp1Bias_mV; internal set => m_preAmp1Bias_mV = value; }

    public ushort PreAmp2Bias_mV { get => m_preAmp2Bias_mV; internal set => m_preAmp2Bias_mV = value; }

    public double Frequency_kHz { get => m_frequency_kHz; internal set => m_frequency_kHz = value; }
}
