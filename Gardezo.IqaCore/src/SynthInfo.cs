#nullable enable
using System.Collections.ObjectModel;
using Gardezo.Platform.Pim;

namespace Gardezo.IqaCore;

/// <summary>An object that encapsulates synthesizer information.</summary>
public class SynthInfo : CoreEvent
{
    private readonly SynthId m_id;
    private byte m_cacheNumber;
    private double m_frequency_kHz;
    private double m_freqStep_kHz;
    private UInt16 m_bufferBiasVoltage_mV;
    private UInt16 m_outputLevelVoltage_mV;
    private UInt16 m_vcoControlVoltage_mV;
    private UInt16 m_lockDetectVoltage_mV;
    private bool m_locked;
    private SynthAlarmId m_alarmFlags;
    private bool m_alarmsChanged;
    /// <summary>
    /// Starts empty so that the first status can be compared and copied without a null check.
    /// </summary>
    private ReadOnlyDictionary<SynthAlarmId, Alarm> m_alarms = new ReadOnlyDictionary<SynthAlarmId, Alarm>(new Dictionary<SynthAlarmId, Alarm>());

    /// <summary>
    /// Voltages, frequency and flags start at zero. Synth also uses a new instance with cache
    /// number 0 as the baseline before any status has arrived.
    /// </summary>
    internal SynthInfo(SynthId id, Byte cacheNumber)
    {
        m_id = id;
        m_cacheNumber = cacheNumber;
    }
    
    ///<summary>Identifies the synthesizer.</summary>
    public SynthId ID { get { return m_id; } }

    /// <summary>Synthesizer cache number</summary>
    /// <remarks> Only cache A values are valid</remarks>
    public byte CacheNumber { get { return m_cacheNumber; } internal set { m_cacheNumber = value; } }

    ///<summary>Synthesizer frequency in kHz.</summary>
    public double Frequency_kHz { get { return m_frequency_kHz; } internal set { m_frequency_kHz = value; } }

    ///<summary>Synth frequency step in kHz.</summary>
    public double FreqStep_kHz { get { return m_freqStep_kHz; } internal set { m_freqStep_kHz = value; } }

    ///<summary>Synthesizer's buffer bias voltage in millivolts.</summary>
    public UInt16 BufferBiasVoltage_mV { get { return m_bufferBiasVoltage_mV; } internal set { m_bufferBiasVoltage_mV = value; } }

    ///<summary>Synthesizer's output voltage in millivolts.</summary>
    public UInt16 OutputLevelVoltage_mV { get { return m_outputLevelVoltage_mV; } internal set { m_outputLevelVoltage_mV = value; } }

    ///<summary>Control voltage in millivolts </summary>
    public UInt16 VCOControlVoltage_mV { get { return m_vcoControlVoltage_mV; } internal set { m_vcoControlVoltage_mV = value; } }

    ///<summary> Lock voltage in millivolts </summary>
    public UInt16 LockDetectVoltage_mV { get { return m_lockDetectVoltage_mV; } internal set { m_lockDetectVoltage_mV = value; } }
    
    ///<summary> Is synthesizer locked? </summary>
    public bool Locked { get { return m_locked; } internal set { m_locked = value; } }

    /// <summary>
    /// These are the filtered alarm bits, not the raw out-of-range result of a single report.
    /// </summary>
    internal SynthAlarmId AlarmFlags { get { return m_alarmFlags; } set { m_alarmFlags = value; } }

    ///<summary> Synthesizer alarms </summary>
    public ReadOnlyDictionary<SynthAlarmId, Alarm> Alarms { get { return m_alarms; } internal set { m_alarms = value; } }
    
    ///<summary> Synthesizer alarms changed since the last time checked </summary>
    public bool AlarmsChanged {   get {return m_alarmsChanged; } internal set {m_alarmsChanged = value; }   }
}
