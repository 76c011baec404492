/*
 * Synth tracks one synthesizer of an Iqa module and keeps the latest SynthInfo status reported for
 * its ID. It exposes frequency, voltages, lock state and alarms from that status. Every status
 * read throws the stored exception until a matching status arrives, and again after the connection
 * closes. Setting a frequency sends it through the client; when a lock check is asked for, it
 * blocks on an AutoResetEvent that the message and close handlers signal. Each matching status
 * also passes through an alarm filter, and the alarm dictionary is rebuilt only when the filtered
 * flags differ from the previous status.
 */
using System.Collections.ObjectModel;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.IqaCore.Sweeping;

namespace Gardezo.IqaCore;

///<summary>This synthesizer class.</summary>
public class Synth
{
    private readonly Iqa m_iqa;
    private readonly SynthId m_id;
    private SynthInfo? m_info;
    private Exception? m_exception;
    /// <summary>
    /// Signalled by OnL0CoreMessage and OnClosed and waited on by SetSingleFrequency, so a status,
    /// a firmware error or a close all wake a blocked frequency set.
    /// </summary>
    private readonly AutoResetEvent m_setFreqResetEvent = new(false);
    private readonly AutoResetEvent m_setFreqStepResetEvent = new(false);
    /// <summary>
    /// Raw alarm flags go through this filter, and its Flags output, not the raw flags, decides
    /// whether alarms changed.
    /// </summary>
    private readonly AlarmFilter m_alarmFilter = new AlarmFilter(3);
    private bool m_enabled;

    internal Synth(Iqa iqa, SynthId id)
    {
        m_iqa = iqa;
        m_id = id;
        m_info = null;
        // Starting with a ConnectionException makes every status read throw until the first
        // matching SynthInfo clears it.
        m_exception = new ConnectionException("Connection closed");
        
        // L0 core messages update this object's state, while application messages only raise the
        // Info event.
        iqa.MessageQueue.L0CoreMessage += OnL0CoreMessage;
        iqa.MessageQueue.ApplicationMessage += OnApplicationMessage;
        iqa.Opened += OnOpened;
        iqa.Closed += OnClosed;
    }

    ///<summary>Data event handler.</summary>
    public delegate void InfoEventHandler(Synth synth, SynthInfo info);

    ///<summary>Synthesizer info event.</summary>
    public event InfoEventHandler? Info;

    ///<summary>Enables/disables this synthesizer.</summary>
    public bool Enabled { get { return m_enabled; } set { SetEnabled(value, true); } }

    ///<summary>Reference to the Iqa module.</summary>
    public Iqa IQA
    {
        get { return m_iqa; }
    }

    ///<summary>Identifies this synth.</summary>
    public SynthId ID
    {
        get { return m_id; }
    }

    internal void SetEnabled(Boolean val, bool setFreq)
    {
        // m_enabled is stored before the frequency read below, so it keeps the new value even if
        // that read or the lock wait throws.
        m_enabled = val;
        if (setFreq&&val&&ID!=SynthId.RxLo2)
            {
            // The self-assignment re-sends the cached frequency with a lock check; the getter
            // throws if no status has arrived yet. RxLo2 is never re-sent here.
            Frequency_kHz = Frequency_kHz;
            }
    }

    ///<summary>Gets this synth's register value for the desired register.</summary>
    public uint GetRegValue(Byte reg)
    {
        return m_iqa.Client.GetSynthRegVal(m_id, reg);
    }

    ///<summary>Synth frequency in kHz.</summary>
    public double Frequency_kHz
    {
        get 
        {
            if (m_exception!=null)
                {
                throw m_exception;
                }
            // m_info is non-null whenever m_exception is null, because the only place that clears
            // the exception assigns m_info first.
            return m_info!.Frequency_kHz; 
        }
        set 
        {
            SetFrequency(value, true);
            }
    }

    ///<summary>Synth frequency step in kHz.</summary>
    public double StepFrequency_kHz
    {
        get
        {
            if (m_exception!=null)
                {
                throw m_exception;
                }
            return m_info!.FreqStep_kHz; 
        }
        set 
        { 
            m_iqa.Client.SetFrequencyStep(ID, value);
            // After the step changes, the current frequency is sent again with a lock check, so
            // this setter blocks until lock or timeout.
            SetFrequency(Frequency_kHz,true);
        }
    }
 
    ///<summary> Synthesizer's buffer bias voltage in millivolts </summary>
    public UInt16 BufferBiasVoltage
    {
        get
        {
            if (m_exception!=null)
                {
                throw m_exception;
                }
            return m_info!.BufferBiasVoltage_mV; 
        }
    }

    ///<summary> Synthesizer's output voltage in millivolts </summary>
    public UInt16 OutputLevelVoltage
    {
        get
        {
            if (m_exception!=null)
                {
                throw m_exception;
                }
            return m_info!.OutputLevelVoltage_mV; 
        }
    }
    
    ///<summary> Control voltage in millivolts </summary>
    public UInt16 VCOControlVoltage
    {
        get
        {
            if (m_exception!=null)
                {
                throw m_exception;
                }
            return m_info!.VCOControlVoltage_mV; 
        }
    }

    ///<summary> Lock detector voltage in millivolts </summary>
    public UInt16 LockDetectVoltage
    {
        get
        {
            if (m_exception!=null)
                {
                throw m_exception;
                }
            return m_info!.LockDetectVoltage_mV; 
        }
    }
    
    ///<summary> Is synthesizer locked? </summary>
    public bool IsLocked
    {
        // Throws like LockDetectVoltage while no status is available.
        get { return LockDetectVoltage >= m_iqa.Configuration.Synth.LockDetectLevel_mV; }
    }

    internal SynthAlarmId AlarmFlags
    {
        get
        {
            if (m_exception!=null)
                {
                throw m_exception;
                }
            return m_info!.AlarmFlags;
            }
    }


    ///<summary> Synthesizer alarms </summary>
    public ReadOnlyDictionary<SynthAlarmId, Alarm> Alarms
    {
        get
        {
            if (m_exception!=null)
                {
                throw m_exception;
                }
            return m_info!.Alarms;
            }
    }

    internal bool AlarmsChanged
    {   
        get
        {
            if (m_exception!=null)
                {
                throw m_exception;
                }
            return m_info!.AlarmsChanged;
        }
    }

    ///<summary>
    ///Returns a human-readable string describing how this synthesizer is tuned.
    ///</summary>
    public override string ToString()
    {
        return String.Format("Synth {0}: {1}/{2} kHz ({3} mV)", ID, Frequency_kHz, StepFrequency_kHz, LockDetectVoltage);
    }

    internal const double SYNTH_HACK_START_kHz = 1.99e+6;
    internal const double SYNTH_HACK_STEP_kHz = 10000;
    internal void SetFrequency(double freq_kHz, Boolean checkLock)
    {
        // Example: at 1,985,000 kHz with a target of 2,015,000 kHz, freq starts at 1,980,000 and
        // is sent as 1,990,000, 2,000,000, 2,010,000 and 2,015,000; only the last step checks
        // lock.
        if (IsSynthHackRequired(freq_kHz))
            {
            /* Handle the hack. */
            double freq = Frequency_kHz < SYNTH_HACK_START_kHz? SYNTH_HACK_START_kHz - 10000: Frequency_kHz;
            while (freq < freq_kHz)
                {
                freq = Math.Min(freq+SYNTH_HACK_STEP_kHz, freq_kHz);
                SetSingleFrequency(freq, checkLock && freq==freq_kHz);
                }
            return;
            }
        SetSingleFrequency(freq_kHz, checkLock);
        }
    
    internal bool IsSynthHackRequired(double freq_kHz)
        {
        // Applies only to Tx1 and Tx2 when moving upward past the start frequency; lowering the
        // frequency is always a single step.
        return m_iqa.Configuration.Synth.UseSynthHack && (ID == SynthId.Tx1 || ID == SynthId.Tx2) && freq_kHz > SYNTH_HACK_START_kHz && freq_kHz > Frequency_kHz;
        }
    
    private void SetSingleFrequency(double freq_kHz, Boolean checkLock)
    {
        /* Spin a lock detection loop. */
        m_iqa.Client.SetFrequency(ID, freq_kHz);
        
        // Without a lock check the call returns as soon as the client request is sent.
        if (!checkLock) return;

        // This holds the start tick, not a deadline; RemainingLockWait_ms turns it into the time
        // left.
        int timeout = Environment.TickCount;
        
        /* Consume any spurious notifications. */
        m_setFreqResetEvent.Reset();
        int retry = 0;
        // Ends after a second signal, when a wait times out, or when a signal leaves an exception
        // stored.
        do
            {
            // All waits share the one LockTimeout_ms budget measured from the start tick.
            if (!m_setFreqResetEvent.WaitOne(RemainingLockWait_ms(timeout))) break;
            if (++retry >= 2) 
                {
                break;
                }
            }
        while (m_exception == null);
        
        // An unlocked synth waits for further status reports until LockTimeout_ms passes. Each
        // WaitOne is limited to the time left, so the check also runs when no message arrives.
        while (!IsLocked && m_exception == null && (Environment.TickCount - timeout) < m_iqa.Configuration.Synth.LockTimeout_ms)
            { m_setFreqResetEvent.WaitOne(RemainingLockWait_ms(timeout)); }
            
        // A close or firmware error takes precedence over reporting a lock failure.
        if (m_exception!=null)
            {
            throw m_exception;
            }
            
        if (!IsLocked)
            {
            // Reached when the time budget ran out while the lock voltage was still below the
            // configured level.
            throw new SynthFirmwareException(String.Format("Synth {0} lock failed at {1} kHz ({2}mV).", m_id, freq_kHz, LockDetectVoltage), null, m_id);
            }
        }

    private int RemainingLockWait_ms(int start)
    {
        // Example: with LockTimeout_ms 500 and 200 ms elapsed this returns 300; after 600 ms it
        // returns 0, so WaitOne returns at once.
        return Math.Max(0, m_iqa.Configuration.Synth.LockTimeout_ms - (Environment.TickCount - start));
    }

    private void OnL0CoreMessage(IMessage o)
    {
        SynthInfo? info = o as SynthInfo;
        // A status for this ID replaces m_info outright, clears the error, wakes waiters and then
        // compares alarms with the previous status.
        if (info!=null && info.ID==ID)
            {
            SynthInfo? oldInfo = m_info;
            m_info = info;
            m_exception = null;
            
            // IsLocked reads the new m_info here, because m_exception was cleared just above.
            m_info.Locked = IsLocked;
            m_setFreqResetEvent.Set();
            m_setFreqStepResetEvent.Set();
            ProcessAlarms(oldInfo);
            }
        else if (o is SweepInfo sweepInfo && m_info != null && ID != SynthId.RxLo2)
            {
            // A sweep only refreshes the cache number and this synth's frequency in the stored
            // status; voltages and alarms stay as they were.
            m_info.CacheNumber = sweepInfo.CacheNumber;
            m_info.Frequency_kHz = sweepInfo.Frequency_kHz[ID];
            }
        else if (o is SynthFirmwareException firmwareException && firmwareException.ID == ID)
            {
            // Ignore a firmware exception that repeats the last one we got, since it would just trigger another alarm.
            if (firmwareException.Equals(m_exception))
                {
                // m_exception keeps the earlier instance in this case.
                firmwareException.Handled = true;
                }
            else
                {
                m_exception = firmwareException;
                }
            // Waiters are woken either way so SetSingleFrequency sees the stored exception.
            m_setFreqResetEvent.Set();
            m_setFreqStepResetEvent.Set();
            }
    }
        
    private void ProcessAlarms(SynthInfo? oldInfo)
        {
        // The bit tests below depend on BiasVoltage, OutputVoltage and LockVoltage being bits 0, 1
        // and 2 of SynthAlarmId.
        const int bBiasCircuit = 0;
        const int bOutputAmplifier = 1;
        const int bLockDetector = 2;
        
        var alarmData = m_iqa.Configuration.Synth.Alarms;
        if (oldInfo == null)    // synth incomplete, throughput may have finished early for whatever reason but we need valid data
            {
            // A blank status has no flags and an empty alarm set, so every filtered flag counts as
            // newly raised.
            oldInfo = new SynthInfo(ID, 0);
            }
        var flags = SynthAlarmId.None;
        // A disabled synth contributes no raw flags, so its filtered alarms can only clear.
        if (Enabled)
            {
            if (!alarmData.BiasVoltageRange_mV.Contains(m_info!.BufferBiasVoltage_mV))
                {
                flags |= SynthAlarmId.BiasVoltage;
                }
            if (!alarmData.OutputVoltageRange_mV.Contains(m_info.OutputLevelVoltage_mV))
                {
                flags |= SynthAlarmId.OutputVoltage;
                }
            if (m_info.LockDetectVoltage_mV < m_iqa.Configuration.Synth.LockDetectLevel_mV)
                {
                flags |= SynthAlarmId.LockVoltage;
                }
            }
        m_alarmFilter.Filter((UInt64)flags);
        flags = (SynthAlarmId)m_alarmFilter.Flags;
        // When the flags are unchanged, the old dictionary is carried into the new status, which
        // would otherwise start with an empty one.
        if (flags == oldInfo.AlarmFlags)
            {
            m_info!.AlarmFlags = oldInfo.AlarmFlags;
            m_info.Alarms = oldInfo.Alarms;
            m_info.AlarmsChanged = false;
            return;
            }
        
        
        // Example: old flags 0b101 and new flags 0b001 give 0b100, so only the lock alarm entry is
        // touched, and it is removed.
        UInt64 changedAlarms = (UInt64)flags ^ (UInt64)oldInfo.AlarmFlags;
        // start with copy of old alarms
        var newAlarms = new Dictionary<SynthAlarmId, Alarm>(oldInfo.Alarms);
        bool changed = false;

        // update the alarms that changed
        if ((changedAlarms & (1<<bBiasCircuit)) != 0)
            {
            changed = true;
            if ((flags & SynthAlarmId.BiasVoltage)!=0)
                {
                // Each alarm records the configured range bounds and the measured voltage that
                // broke them.
                newAlarms.Add(SynthAlarmId.BiasVoltage, new Alarm(alarmData.BiasVoltageRange_mV.Start, alarmData.BiasVoltageRange_mV.End, m_info!.BufferBiasVoltage_mV));
                }
            else
                {
                newAlarms.Remove(SynthAlarmId.BiasVoltage);
                }
            }
        if ((changedAlarms & (1<<bOutputAmplifier)) != 0)
            {
            changed = true;
            if ((flags & SynthAlarmId.OutputVoltage)!=0)
                {
                newAlarms.Add(SynthAlarmId.OutputVoltage, new Alarm(alarmData.OutputVoltageRange_mV.Start, alarmData.OutputVoltageRange_mV.End, m_info!.OutputLevelVoltage_mV));
                }
            else
                {
                newAlarms.Remove(SynthAlarmId.OutputVoltage);
                }
            }
        if ((changedAlarms & (1<<bLockDetector)) != 0)
            {
            changed = true;
            if ((flags & SynthAlarmId.LockVoltage)!=0)
                {
                // The lock alarm has only a lower bound, so its upper limit is null.
                newAlarms.Add(SynthAlarmId.LockVoltage, new Alarm(m_iqa.Configuration.Synth.LockDetectLevel_mV, null, m_info!.LockDetectVoltage_mV));
                }
            else
                {
                newAlarms.Remove(SynthAlarmId.LockVoltage);
                }
            }
        
        m_info!.AlarmFlags = flags;
        // The status gets a new read-only wrapper, so the previous status's dictionary is not
        // modified.
        m_info.Alarms = new ReadOnlyDictionary<SynthAlarmId, Alarm>(newAlarms);
        m_info.AlarmsChanged = changed;
        }

    private void OnApplicationMessage(IMessage o)
    {
        SynthInfo? info = o as SynthInfo;
        if (info!=null && info.ID==ID)
            {
            // This only notifies subscribers; stored state is changed only by OnL0CoreMessage.
            Info?.Invoke(this, info);
            }
    }

    private void OnOpened(Iqa iqa)
    {
        /* Kick off a dummy frequency set to get status for each synth. */
        try
            {
            // If no status has arrived yet, the frequency read throws and the catch swallows it;
            // the synth is still marked enabled.
            Enabled = true;
            }
        catch {}
    }

    private void OnClosed(Iqa iqa, ClosedInfo info)
    {
        // Stored so every later read throws with the close message; setting the events wakes any
        // blocked frequency set so it throws too.
        m_exception = new ConnectionException(info.Message);
        m_setFreqResetEvent.Set();
        m_setFreqStepResetEvent.Set();
    }
}
