/*
 * Takes a snapshot of the receiver, every transmitter and their synthesizers at one poll, for
 * delivery as a CoreEvent. The constructor copies values out of the IQA once and then keeps no
 * reference to it. A failed read is stored as an exception and rethrown by the matching getter, so
 * one failing component does not stop the snapshot from being built. IsValid folds the receiver,
 * transmitter and synthesizer checks into one flag. The alarm change flag and count are summed
 * across components. Each of those reads is isolated, so a failing read only drops its own part.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.IQACore.Sweeping;

namespace Mirotix.IQACore
{
  ////////////////////////////////////////////
  // MeasurementInfo is the item passed to application via InfoHandler
  ////////////////////////////////////////////
  public class MeasurementInfo : CoreEvent
  {
    private byte    m_cacheNumber;
    private long    m_pollTime;

    private double     m_rxFrequency_kHz;
    private double?    m_rxPower_dBm;
    private double     m_rxRawPower;
    private double     m_rxTestPortCableLoss_dB;
    /// <summary>
    /// Set by the first receiver read that throws. Values read before it keep their contents and
    /// later ones stay at their defaults. The Rx getters rethrow it.
    /// </summary>
    private Exception  m_rxException;

    private ReadOnlyDictionary<TransmitterID, TxMeasurement>  m_tx;
    private ReadOnlyDictionary<SynthID,       SynthMeasurement>     m_synth;

    private bool    m_isValid;

    /// <summary>
    /// These two have internal setters, so Ranger can fold its own alarm state into the same
    /// snapshot after construction.
    /// </summary>
    private bool m_alarmsChanged;
    private int  m_alarmsCount;

    // INTERNAL
    internal MeasurementInfo(IQA iqa, byte cacheNumber, long pollTime)
    {
      m_cacheNumber = cacheNumber;
      m_pollTime    = pollTime;

      // Starts as None, so a throwing AlarmFlags read leaves no stray bits; validity is still
      // false because m_rxException is then set.
      ReceiverAlarmID alarmFlags = ReceiverAlarmID.None;
      try
      {
        // AlarmFlags is read first, so if it throws, none of the other receiver values are
        // assigned.
        alarmFlags               = iqa.Receiver.AlarmFlags;
        m_rxFrequency_kHz        = iqa.Receiver.Frequency_kHz;
        m_rxPower_dBm            = iqa.Receiver.Power_dBm;
        m_rxRawPower             = iqa.Receiver.RawPower;
        m_rxTestPortCableLoss_dB = iqa.Receiver.TestPortCableLoss_dB;
      }
      catch (Exception ex)
      {
        m_rxException = ex;
      }

      Dictionary<TransmitterID, TxMeasurement> tx    = new Dictionary<TransmitterID, TxMeasurement>();
      Dictionary<SynthID, SynthMeasurement>      synth = new Dictionary<SynthID, SynthMeasurement>();

      // Initialize the transmitter and synthesizer measurement values
      foreach (Transmitter transmitter in iqa.Transmitter.Values)
      {
        // Indexer assignment is used, so two transmitters reporting the same synth ID leave the
        // last one in the dictionary rather than throwing.
        tx[transmitter.ID] = new TxMeasurement(transmitter);
        synth[transmitter.Synth.ID] = new SynthMeasurement(transmitter.Synth);
      }

      // Initialize the receiver synthesizer measurement values
      synth[SynthID.RxLO1] = new SynthMeasurement(iqa.Receiver.LO1);
      // LO1 and LO2 sit under fixed IDs after the transmitter synths, so they replace any
      // transmitter synth that reported the same ID.
      synth[SynthID.RxLO2] = new SynthMeasurement(iqa.Receiver.LO2);

      // Check if all measurement values are valid
      m_isValid = (alarmFlags == 0) && m_rxPower_dBm.HasValue && (m_rxException == null);
      // The snapshot is valid only with no receiver alarm bits, a receiver power value, no
      // receiver exception, and every Tx and synth entry valid. For example, one transmitter with
      // a null Power_dBm makes the whole snapshot invalid.
      foreach (TxMeasurement tm in tx.Values)
        m_isValid &= tm.IsValid;
      foreach (SynthMeasurement sm in synth.Values)
        m_isValid &= sm.IsValid;

      // Make the collections read-only
      m_tx    = new ReadOnlyDictionary<TransmitterID, TxMeasurement>(tx);
      // The local dictionaries are never exposed, so these wrappers fix the contents for the life
      // of the object.
      m_synth = new ReadOnlyDictionary<SynthID,       SynthMeasurement>(synth);


      // The first read uses = and the rest use |=. If the first read throws, the flag starts from
      // false, and any read that throws adds nothing. Tx1 and Tx2 are looked up by fixed ID, so if
      // a lookup throws, that contribution is skipped.
      try { m_alarmsChanged  = iqa.AlarmsChanged; } catch { }
      try { m_alarmsChanged |= iqa.Receiver.AlarmsChanged; } catch { }
      try { m_alarmsChanged |= iqa.Receiver.LO1.AlarmsChanged; } catch { }
      try { m_alarmsChanged |= iqa.Receiver.LO2.AlarmsChanged; } catch { }
      try { m_alarmsChanged |= iqa.Transmitter[TransmitterID.Tx1].AlarmsChanged; } catch { }
      try { m_alarmsChanged |= iqa.Transmitter[TransmitterID.Tx2].AlarmsChanged; } catch { }
      try { m_alarmsChanged |= iqa.Transmitter[TransmitterID.Tx1].Synth.AlarmsChanged; } catch { }
      try { m_alarmsChanged |= iqa.Transmitter[TransmitterID.Tx2].Synth.AlarmsChanged; } catch { }

      // The total is summed the same way: for example, 2 receiver alarms plus 1 Tx1 alarm, with
      // every other read throwing, gives 3.
      try { m_alarmsCount  = iqa.Alarms.Count; } catch { }
      try { m_alarmsCount += iqa.Receiver.Alarms.Count; } catch { }
      try { m_alarmsCount += iqa.Receiver.LO1.Alarms.Count; } catch { }
      try { m_alarmsCount += iqa.Receiver.LO2.Alarms.Count; } catch { }
      try { m_alarmsCount += iqa.Transmitter[TransmitterID.Tx1].Alarms.Count; } catch { }
      try { m_alarmsCount += iqa.Transmitter[TransmitterID.Tx2].Alarms.Count; } catch { }
      try { m_alarmsCount += iqa.Transmitter[TransmitterID.Tx1].Synth.Alarms.Count; } catch { }
      try { m_alarmsCount += iqa.Transmitter[TransmitterID.Tx2].Synth.Alarms.Count; } catch { }

    }

    // IsValid
    public bool IsValid { get { return m_isValid; } }

    // Tx
    public ReadOnlyDictionary<TransmitterID, TxMeasurement> Tx { get { return new ReadOnlyDictionary<TransmitterID, TxMeasurement>(m_tx); } }

    // Synth
    public ReadOnlyDictionary<SynthID, SynthMeasurement> Synth { get { return new ReadOnlyDictionary<SynthID, SynthMeasurement>(m_synth); } }

    // CacheNumber
    public byte CacheNumber { get { return m_cacheNumber; } }

    // PollTime
    public long PollTime { get { return m_pollTime; } }

    // RxFrequency_kHz
    public double RxFrequency_kHz
    {
      get
      {
        if (m_rxException != null) { throw m_rxException; }
        return m_rxFrequency_kHz;
      }
    }

    // RxPower_dBm
    public double? RxPower_dBm
    {
      get
      {
        if (m_rxException != null) { throw m_rxException; }
        return m_rxPower_dBm;
      }
    }
    /// <summary>
    /// Adds the test-port cable loss to the received power. A null power stays null through lifted
    /// addition, and a stored receiver exception is rethrown via RxPower_dBm. For example, -80 dBm
    /// with 1.5 dB loss gives -78.5.
    /// </summary>
    public double? DUTRxPower_dBm { get { return RxPower_dBm + m_rxTestPortCableLoss_dB; } }

    // RxRawPower
    public double RxRawPower
    {
      get
      {
        if (m_rxException != null) { throw m_rxException; }
        return m_rxRawPower;
      }
    }

    // AlarmsChanged
    public bool AlarmsChanged { get { return m_alarmsChanged; } internal set { m_alarmsChanged = value; } }

    // AlarmsCount
    public int AlarmsCount { get { return m_alarmsCount; } internal set { m_alarmsCount = value; } }

    ////////////////////////////////////////////
    // TxMeasurement provides measurement information for a Transmitter
    ////////////////////////////////////////////
    public class TxMeasurement
    {
      private double?    m_power_dBm;
      private double     m_testPortCableLoss_dB;
      private bool       m_powerOK;
      private Exception  m_exception;

      // INTERNAL
      internal TxMeasurement(Transmitter tx)
      {
        // Reads power, then PowerOK, then cable loss. A throw keeps the values read before it and
        // the exception makes every getter throw.
        try
        {
          m_power_dBm = tx.Power_dBm;
          m_powerOK = tx.PowerOK;
          m_testPortCableLoss_dB = tx.TestPortCableLoss_dB;
        }
        catch (Exception ex)
        {
          m_exception = ex;
        }
      }

      // Power_dBm
      public double? Power_dBm
      {
        get
        {
          if (m_exception != null) { throw m_exception; }
          return m_power_dBm;
        }
      }

      // PowerOk
      public bool PowerOk
      {
        get
        {
          if (m_exception != null) { throw m_exception; }
          return m_powerOK;
        }
      }

      // DUTPower_dBm
      public double? DUTPower_dBm
      {
        get
        {
          // Goes through Power_dBm, so a stored exception is rethrown and a null power gives null.
          // For example, -10 dBm plus 2 dB loss gives -8.
          return Power_dBm + m_testPortCableLoss_dB;
        }
      }

      // IsValid
      public bool IsValid { get { return m_power_dBm.HasValue && (m_exception == null); } }
    }

    ////////////////////////////////////////////
    // SynthMeasurement provides measurement information for a Synth object
    ////////////////////////////////////////////
    public class SynthMeasurement
    {
      private double     m_frequency_kHz;
      private Exception  m_exception;

      // INTERNAL
      internal SynthMeasurement(Synth synth)
      {
        // A failed frequency read is kept instead of thrown, which marks only this synth invalid
        // in the snapshot.
        try
        {
          m_frequency_kHz = synth.Frequency_kHz;
        }
        catch (Exception ex)
        {
          m_exception = ex;
        }
      }

      // Frequency_kHz
      public double Frequency_kHz
      {
        get
        {
          if (m_exception != null) { throw m_exception; }
          return m_frequency_kHz;
        }
      }

      // IsValid
      public bool IsValid { get { return (m_exception == null); } }
    }
  }
}
