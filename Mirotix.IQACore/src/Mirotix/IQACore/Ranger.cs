/*
 * Wraps an RTF device so IQA code can connect to it over the network or by USB serial number,
 * optionally switch its 12V supply through a serial "XPanda" byte echo protocol, and follow its
 * power state. Status changes raise StatusChanged. The constructor subscribes to the IQA message
 * queue and to the RTF's open, close and error events. Activate adds the detection and power
 * handlers and Deactivate removes them. On each MeasurementInfo from the queue, the RTF info is
 * read, alarms are diffed against the previous poll, and the result is merged into the
 * measurement. A RangerInfo is then queued, which comes back as an application message and is
 * raised through Info.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Threading;

using Gardezo.FTDISharp;
using Gardezo.RtfCore;

using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
  ////////////////////////////////////////////
  // Ranger is the interface to the RTF
  ////////////////////////////////////////////
  ////////////////////////////////////////////
  // Ranger is the interface to the RTF
  ////////////////////////////////////////////
  public class Ranger
  {
    ////////////////////////////////////////////
    // Active state of the Ranger.
    ////////////////////////////////////////////
    public enum State
    {
      Disconnected,           // RTF Disconnected or connecting
      PowerDisconnected,      // PIM is to USB pass thru
      PowerFail,              // PIM is off due to an overcurrent
      PowerOn,                // PIM is on
      Undefined
    }

    ////////////////////////////////////////////
    // Operating mode of the Ranger - IQA or PIM Server.
    ////////////////////////////////////////////
    public enum OperatingMode
    {
      IqaMode,           // IQA mode
       PimServerMode,   // Pim server mode
      Dual, Sweeper
    }

    //XPanda Control
    public enum XPandaCommand : byte
    {
      OFF_12V,
      ON_12V
    }

    ////////////////////////////////////////////
    // Event delegate for Ranger.Info event.
    ////////////////////////////////////////////
    public delegate void InfoEventHandler(Ranger ranger, RangerInfo info);

    ////////////////////////////////////////////
    // Event for received Ranger.Info messages.
    ////////////////////////////////////////////
    public event InfoEventHandler Info;

    ////////////////////////////////////////////
    // Event delegate for Ranger.StatusChanged event.
    ////////////////////////////////////////////
    public delegate void StatusChangedEventHandler(Ranger sender, Ranger.State status);

    ////////////////////////////////////////////
    // Event when the active state of the Ranger changes.
    ////////////////////////////////////////////
    public event StatusChangedEventHandler StatusChanged;

    ////////////////////////////////////////////
    public delegate void ErrorHandler(Ranger sender, string message, Exception e);
    public event ErrorHandler Error;

    ////////////////////////////////////////////
    public event EventHandler Opened;

    ////////////////////////////////////////////
    public delegate void ClosedHandler(Ranger sender, string message, Exception e);
    public event ClosedHandler Closed;

    // Serial number of RTF assigned to this Ranger.
    public String LinkedRTFSerial = null;
    /// <summary>
    /// Parsed with IPAddress.Parse and connected on port 9997. When null, detection has no network
    /// fallback.
    /// </summary>
    public String LinkedRTFIPaddress = null;

    /// <summary>
    /// EnablePower polls the power state every 50 ms until it leaves FAIL or this many milliseconds
    /// pass.
    /// </summary>
    private const int POWER_TIMEOUT_ms = 200;
    /// <summary>
    /// Compared with each transmitter's RawPower_mV: above 100 counts as RF on for the front-panel
    /// indicator.
    /// </summary>
    private const ushort RF_LED_LEVEL = 100;

    private IQA                              m_iqa;
    private RTF                              m_rtf;
    private RangerInfo                       m_info;
    private State                            m_status;
    private SerialPort                       m_serialPort            = null;
    /// <summary>
    /// Becomes true only if the 12V-off probe in Activate(SerialPort) gets its echo; while false,
    /// XPandaControl returns without touching the port.
    /// </summary>
    private bool                             m_useXPanda             = false;
    private OperatingMode                    m_mode                  = OperatingMode.IqaMode;  // IQA Mode is in default
    /// <summary>
    /// Last value written to the RTF indicator; it is updated only while opened, so a change made
    /// while closed is applied on a later message.
    /// </summary>
    private bool                             m_rfOn = false;

    // INTERNAL
    internal Ranger (IQA iqa, RTF rtf)
    {
      m_iqa            = iqa;
      m_rtf            = rtf;
      // Measurement messages drive the alarm poll and application messages drive the Info event,
      // so both subscriptions are needed for Info to fire.
      m_iqa.MessageQueue.L1CoreMessage += OnL1CoreMessage;
      m_iqa.MessageQueue.ApplicationMessage += OnApplicationMessage;

      m_rtf.Opened       += OnOpened;
      m_rtf.Closed       += OnClosed;
      m_rtf.Error        += OnError;
    }

    ////////////////////////////////////////////
    // Activate connects the Ranger to the RTF over the network.
    ////////////////////////////////////////////
    public void Activate(String ipaddress, String port)
    {
      try
      {
        m_iqa.Logger.Log("[Ranger] Activate Ranger using IP: {0}, Port {1}.", ipaddress, port);

        // A null or malformed address makes Parse throw; the error is raised through Error, and
        // the detection and power handlers below are then not attached.
        m_rtf.Connect(RtfConnectionStrings.Pdp("pdp", System.Net.IPAddress.Parse(LinkedRTFIPaddress), 9997));
        m_rtf.DeviceDetection += OnDeviceDetection;
        m_rtf.PowerChanged += OnPowerChanged;

      }catch (Exception ex)
      {
        OnError(m_rtf, ex.Message, ex);
      }
    }

    ////////////////////////////////////////////
    // Activate connects the Ranger to a specified COM port.
    //    SerialPort port .................. COM port assigned to the RTF.
    ////////////////////////////////////////////
    public void Activate(SerialPort port)
    {
      m_iqa.Logger.Log("[Ranger] Activate Ranger using USB. Power Control Serial Port: {0}", port);

      m_serialPort = port;
      if (m_serialPort != null)
      {
        // Bounds each echo read in XPandaControl to 50 ms before a retry.
        m_serialPort.ReadTimeout = 50;

        // Attempt to issue the XPanda 12V Off command to determine that this device is an XPanda
        try
        {
          // Must be set before the probe because XPandaControl is a no-op while it is false; a
          // missing echo throws CoreException and turns it back off.
          m_useXPanda = true;
          XPandaControl(XPandaCommand.OFF_12V);
        }
        catch { m_useXPanda = false; }

      }
      else m_useXPanda = false;

      // Handlers are attached before DeviceScan, so a detection raised by the scan reaches
      // OnDeviceDetection.
      m_rtf.DeviceDetection += OnDeviceDetection;
      m_rtf.PowerChanged += OnPowerChanged;
      m_rtf.DeviceScan();
    }


    ////////////////////////////////////////////
    // Deactivate disconnects the Ranger from the COM port.
    ////////////////////////////////////////////
    public void Deactivate()
    {
      m_iqa.Logger.Log("[Ranger] Deactivate Ranger.");
      try
      {
        // The indicator is turned off before Close, and a failure in either is swallowed so the
        // handlers are still removed.
        m_rtf.RFIndicatorOn = false;
        m_rtf.Close();
      }
      catch { }
      // Opened, Closed and Error stay subscribed from the constructor; only the handlers added by
      // Activate are removed here.
      m_rtf.DeviceDetection -= OnDeviceDetection;
      m_rtf.PowerChanged -= OnPowerChanged;
      
    }

    ////////////////////////////////////////////
    // OnError is called to notify an error.
    ////////////////////////////////////////////
    private void OnError(RTF sender, String message, Exception e)
    {
      Error?.Invoke(this, message, e);
    }

    ////////////////////////////////////////////
    // OnDeviceDetection is called when device scanning is complete.
    ////////////////////////////////////////////
    private void OnDeviceDetection(RTF sender, List<String> devices)
    {
      m_iqa.Logger.Log("[Ranger] Device Detection - Device List: {0}", string.Join(", ", devices.ToArray()));

      // Detection is ignored while an RTF is already open, so repeated scans do not reconnect.
      if (m_rtf.IsOpened == false)
      {
        if (string.IsNullOrEmpty(LinkedRTFSerial))
        {
          // With no linked serial, PimServerMode opens nothing.
          if (m_mode == OperatingMode.PimServerMode) return; // Don't open for Settime if unspecified serial number or IP address in PimServerMode

          if (devices.Count > 0)
          {
            // Up to three attempts at the first detected device. Each failed attempt cycles its
            // USB port and sleeps 3 s, so this can block the calling thread for about 9 s plus
            // connect time. Connect errors go to Error and the loop continues.
            for (int retryCount = 0; retryCount < 3; retryCount++)
            {
              try { m_rtf.Connect(RtfConnectionStrings.Usb("ftusb", devices[0])); }
              catch (Exception ex) { OnError(m_rtf, ex.Message, ex); }
              if (m_rtf.IsOpened) break;
              else
              {
                m_iqa.Logger.Log("[Ranger] Failed to open RTF {0}. Cycling USB port and retrying.", devices[0]);
                FTDIUtil.CycleUSBPort(devices[0]);
                Thread.Sleep(3000);
              }
            }
          }
        }
        else
        {
          // Check if the assigned RTF is found in the device list
          if (devices.Contains(LinkedRTFSerial))
          {
            // Found assigned RTF. Open it.
            m_iqa.Logger.Log("[Ranger] Open RTF {0}", LinkedRTFSerial);
            // Same three-attempt loop, with port cycling between attempts, aimed at the linked
            // serial.
            for (int retryCount = 0; retryCount < 3; retryCount++)
            {
              try { m_rtf.Connect(RtfConnectionStrings.Usb("ftusb", LinkedRTFSerial)); }
              catch (Exception ex) { OnError(m_rtf, ex.Message, ex); }
              if (m_rtf.IsOpened) break;
              else
              {
                m_iqa.Logger.Log("[Ranger] Failed to open RTF {0}. Cycling USB port and retrying.", LinkedRTFSerial);
                FTDIUtil.CycleUSBPort(LinkedRTFSerial);
                Thread.Sleep(3000);
              }
            }
          }
          // If Serial is not found, Try IP address if it is available
          else if (LinkedRTFIPaddress != null)
          { 
            try
            {
              m_iqa.Logger.Log("[Ranger] Opening RTF using IP address {0}.", LinkedRTFIPaddress);
              // After a network connect, SerialNumber is set to the linked serial.
              m_rtf.Connect(RtfConnectionStrings.Pdp("pdp", System.Net.IPAddress.Parse(LinkedRTFIPaddress), 9997)); // Default COM port number is 9997
              m_rtf.SerialNumber = LinkedRTFSerial;
            }
            catch (Exception ex) { OnError(m_rtf, ex.Message, ex); }
          }
        }
      }
    }

    ////////////////////////////////////////////
    // OnOpened is called when the RTF is opened.
    ////////////////////////////////////////////
    private void OnOpened(RTF sender, String remoteVersion)
    {
      try
      {
        // An RTF model missing from the configuration is rejected: the exception is routed to
        // Error and Opened is not raised.
        if (m_iqa.Configuration.RTF.ContainsKey(Model))
        {
          // Status follows the reported power: OFF sets PowerOn, FAIL tries EnablePower (which
          // sets PowerFail itself if the fault persists), BYPASS sets PowerDisconnected, and any
          // other state leaves Status as it was.
          switch (m_rtf.PowerStatus) // There is no RTF power control without IQA at present
          {
            case RTF.PowerState.OFF:
              Status = State.PowerOn;
              break;
            case RTF.PowerState.FAIL:
              EnablePower();
              break;
            case RTF.PowerState.BYPASS:
              Status = State.PowerDisconnected;
              break;
          }

          m_iqa.Logger.Log("[Ranger] RTF opened - {0}. State - {1}. Version - {2}", sender.SerialNumber, sender.PowerStatus, remoteVersion);
          Opened?.Invoke(this, EventArgs.Empty);
        }
        else throw new Exception(String.Format("The connected RTF ({0}) is not supported by this instrument.", sender.SerialNumber));
      }
      catch (Exception ex)
      {
        OnError(m_rtf, ex.Message, ex);
      }
    }

    /// <summary>A failed power command is reported, so the caller still updates Status.</summary>
    private void ReportingErrors(Action command)
    {
      // Catches a throwing command and raises it through Error, so the power handler continues and
      // still updates Status.
      try { command(); }
      catch (Exception ex) { OnError(m_rtf, ex.Message, ex); }
    }

    ////////////////////////////////////////////
    // OnPowerChanged is called when the RTF power has changed.
    ////////////////////////////////////////////
    private void OnPowerChanged(RTF sender, RTF.PowerState powerState)
    {
      // BYPASS always sets PowerDisconnected. FAIL only acts from PowerOn (12V off, then
      // PowerFail) or from PowerDisconnected (a power-on attempt). OFF always sets PowerOn.
      switch (powerState)
      {
        case RTF.PowerState.BYPASS:
          // The 12V supply is switched off only if power had been on; other states go straight to
          // PowerDisconnected.
          if (Status == State.PowerOn) 
          { 
            ReportingErrors(() => XPandaControl(XPandaCommand.OFF_12V));
          }
          Status = State.PowerDisconnected;
          break;
        case RTF.PowerState.FAIL:
          if (Status == State.PowerOn)
          {
            ReportingErrors(() => XPandaControl(XPandaCommand.OFF_12V));
            Status = State.PowerFail;
          }
          else if (Status == State.PowerDisconnected)
            ReportingErrors(() => EnablePower());
          break;

        case RTF.PowerState.OFF:
          Status = State.PowerOn;
          break;
      }

      m_iqa.Logger.Log("[Ranger] RTF ({0}) Power State Changed - {1}", sender.SerialNumber, powerState);
    }

    ////////////////////////////////////////////
    // EnablePower enables the PIM power.
    ////////////////////////////////////////////
    private bool EnablePower()
    {
      m_iqa.Logger.Log("[Ranger] RTF ({0}) Enable Power", m_rtf.SerialNumber);
      // TickCount is in milliseconds; the int subtraction below stays correct across wraparound
      // because C# arithmetic is unchecked by default.
      int start = Environment.TickCount;

      XPandaControl(XPandaCommand.ON_12V);

      // The do-while always sleeps at least once, so with the 200 ms limit there are at most about
      // four or five 50 ms polls.
      do{ Thread.Sleep(50); } while ((m_rtf.PowerStatus == RTF.PowerState.FAIL)
              && ((Environment.TickCount - start) < POWER_TIMEOUT_ms));

      // If the fault persists after the wait, the 12V supply is switched back off and PowerFail is
      // set. An exception from XPandaControl propagates to the caller.
      if (m_rtf.PowerStatus == RTF.PowerState.FAIL)
      {
        XPandaControl(XPandaCommand.OFF_12V);
        Status = State.PowerFail;
        return false;
      }
      return true;
  
    }

    ////////////////////////////////////////////
    // OnClosed is called when the Ranger RTF has been closed.
    ////////////////////////////////////////////
    private void OnClosed(RTF sender, String message, Exception e)
    {
      // The 12V off attempt may fail on a closed port, so errors are swallowed; Status then
      // becomes Disconnected before Closed is raised.
      m_iqa.Logger.Log("[Ranger] RTF ({0}) Closed. {1}", sender.SerialNumber, message);
      try
      { 
        XPandaControl(XPandaCommand.OFF_12V);
      }catch{ }

      Status = State.Disconnected;
      Closed?.Invoke(this, message, e);
    }

    ////////////////////////////////////////////
    // XPanda 12V Control Command Sequence
    ////////////////////////////////////////////
    public void XPandaControl(XPandaCommand command)
    {
      // A silent no-op when no XPanda was detected or no port was given.
      if (!m_useXPanda || m_serialPort == null) return;

      // With the post-increment test, the loop runs up to four write/read attempts (retryCount 0
      // to 3). A read timeout is swallowed, so response keeps its previous value. A Write failure
      // is not caught and propagates.
      int retryCount = 0;
      int response = -1;
      do
      {
        m_serialPort.Write(new byte[] { (byte)command }, 0, 1);
        try
        {
          response = m_serialPort.ReadByte();
        }
        catch { }

        if (response == (byte)command) break;
      }
      while (retryCount++ < 3);
      // Success requires the device to echo the exact command byte; otherwise CoreException is
      // thrown.
      if (response != (byte)command) throw new CoreException("XPanda command failed.");

    }

    ////////////////////////////////////////////
    private void OnL1CoreMessage(IMessage o)
    {
      if (o is Mirotix.IQACore.MeasurementInfo)
      {
        UpdateRFOn();
        try
        {
          // IsOpened needs both an open RTF and a Status other than Disconnected.
          if (IsOpened == true) //Update Status based on RTFInfo  0: RTFInfo is not available yet. 1: Update only when RTF is opened
          {
            RTFInfo rtfInfo = m_rtf.Info;

            // The previous RangerInfo is kept so ProcessAlarms can diff the new flags against it.
            RangerInfo oldRangerInfo = m_info;
            m_info = new RangerInfo();
            m_info.AlarmFlags = (RangerAlarmID)rtfInfo.Alarms;
            m_info.Temperature_degC = rtfInfo.Temperature;

            ProcessAlarms(oldRangerInfo);

            MeasurementInfo measurementInfo = (MeasurementInfo)o;
            // The Ranger's alarm change flag and count are folded into the same measurement object
            // that triggered this poll.
            measurementInfo.AlarmsChanged |= m_info.AlarmsChanged;
            measurementInfo.AlarmsCount   += m_info.Alarms.Count;  // Ranger and RTF will be simultaneously updated

            // The RangerInfo returns through OnApplicationMessage, which raises Info. An
            // InvalidOperationException from the queue drops this update.
            try { m_iqa.MessageQueue.QueueApplicationMessage(m_info); }
            catch (InvalidOperationException) { };

          }
        }
        catch (ConnectionException ex)
        {
          // Only connection failures are logged here; other exceptions leave the handler.
          m_iqa.Logger.Log("[Ranger] RTF Connection Exception: {0}", ex);
        }
      }
      else if (o is Mirotix.IQACore.Sweeping.SweepInfo)
      {
        // Sweeps update only the RF indicator, without polling alarms.
        UpdateRFOn();
      }
    }
    private void UpdateRFOn()
    {
      try
      {
        bool isRFon = false;
        // Every TransmitterID value is checked. If any lookup throws, the catch below skips the
        // whole update for this message.
        foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
        {
          Transmitter tx  = m_iqa.Transmitter[id];
          if (tx.ToneOn || (tx.RawPower_mV > RF_LED_LEVEL))
          {
            isRFon = true;
            break;
          }
        }
        // The indicator is written only when the computed state differs from the last value
        // written.
        if (((m_rfOn == false) && (isRFon == true)) || ((m_rfOn == true) && (isRFon == false)))
        {
          if (IsOpened)
          {
            m_rfOn = isRFon;
            m_rtf.RFIndicatorOn = isRFon;
          }
        }
      }
      catch { }
    }
    ////////////////////////////////////////////
    private void OnApplicationMessage(IMessage o)
    {
      // Raises Info only for RangerInfo items; other application messages are ignored here.
      if (o is RangerInfo)
        Info?.Invoke(this, (RangerInfo)o);
    }

    // ProcessAlarms
    private void ProcessAlarms(RangerInfo oldInfo)
    {
      Configuration.RTFAlarmData alarms = m_iqa.Configuration.RTF[m_rtf.Model].Alarms;

      // A missing previous info becomes an empty baseline, so any alarm on the first poll counts
      // as a change.
      if (oldInfo == null) oldInfo = new RangerInfo();
      // Starts from the RTF's alarm bits; a temperature above the configured maximum adds the
      // Temperature bit.
      RangerAlarmID alarmFlags = m_info.AlarmFlags;

      // IQA Alarms
      if (m_info.Temperature_degC > alarms.MaxTemperature_degC) { alarmFlags |= RangerAlarmID.Temperature; }

      // Quickly return if no alarms have changed
      if (alarmFlags == oldInfo.AlarmFlags)
      {
        // The old dictionary is reused, so a standing Temperature alarm keeps the limit and
        // reading from when it was raised.
        m_info.AlarmFlags   = oldInfo.AlarmFlags;
        m_info.Alarms       = oldInfo.Alarms;
        m_info.AlarmsChanged = false;
        return;
      }

      // Some alarm bits are different, so calculate which alarms have changed
      long changedBits = (long)alarmFlags ^ (long)oldInfo.AlarmFlags;

      // Start creating new alarms based on the old alarms
      Dictionary<RangerAlarmID, Alarm> newAlarms = new Dictionary<RangerAlarmID, Alarm>(oldInfo.Alarms);
      // Each set bit of changedBits toggles one alarm. For example, old flags 0x1 and new 0x9 give
      // changedBits 0x8, which adds the Temperature alarm.
      bool alarmsChanged = false;

      // Only these four bits are examined. If only other bits change, AlarmFlags is still updated
      // but alarmsChanged stays false and no alarm is added or removed.
      if ((changedBits & 0x00000001) != 0) { alarmsChanged = true; if ((alarmFlags & RangerAlarmID.IQA12vLow)             != 0) { newAlarms.Add(RangerAlarmID.IQA12vLow,         Alarm.Null);                                                                   } else { newAlarms.Remove(RangerAlarmID.IQA12vLow); } }
      if ((changedBits & 0x00000002) != 0) { alarmsChanged = true; if ((alarmFlags & RangerAlarmID.IQA12vHigh)            != 0) { newAlarms.Add(RangerAlarmID.IQA12vHigh,        Alarm.Null);                                                                   } else { newAlarms.Remove(RangerAlarmID.IQA12vHigh); } }
      if ((changedBits & 0x00000004) != 0) { alarmsChanged = true; if ((alarmFlags & RangerAlarmID.SwitchFail)           != 0) { newAlarms.Add(RangerAlarmID.SwitchFail,        Alarm.Null);                                                                   } else { newAlarms.Remove(RangerAlarmID.SwitchFail); } }
      // A temperature alarm records the configured maximum and the current reading.
      if ((changedBits & 0x00000008) != 0) { alarmsChanged = true; if ((alarmFlags & RangerAlarmID.Temperature)          != 0) { newAlarms.Add(RangerAlarmID.Temperature,       new Alarm(null, alarms.MaxTemperature_degC, m_info.Temperature_degC));      } else { newAlarms.Remove(RangerAlarmID.Temperature); } }


      m_info.AlarmFlags = alarmFlags;
      m_info.Alarms = new ReadOnlyDictionary<RangerAlarmID, Alarm>(newAlarms);
      m_info.AlarmsChanged = alarmsChanged;


    }

    // Calibration
    public Gardezo.RtfCore.Calibration Calibration
    {
      get
      {
        return m_rtf.Calibration;
      }
    }

    // Configuration
    public Gardezo.RtfCore.Configuration Configuration
    {
      get
      {
        return m_rtf.Configuration;
      }
    }

    public Reflectometer Reflectometer
    {
      get
      {
        return m_rtf.Reflectometer;
      }
    }

    // Model
    public String Model
    {
      get
      {
        return m_rtf.Model;
      }
    }

    // Build
    public String Build
    {
      get
      {
        return m_rtf.Build;
      }
    }

    // SerialNumber
    public String SerialNumber
    {
      get
      {
        return m_rtf.SerialNumber;
      }
    }

    // IsOpened
    public bool IsOpened
    {
      get
      {
        // True only when the RTF is open and Status is not Disconnected.
        return ((m_rtf.IsOpened == true) && (Status != State.Disconnected));
      }
    }

    // Status
    public State Status
    {
      get { return m_status; }

      // StatusChanged is raised on every assignment, even when the value is unchanged.
      private set
      {
        m_status = value;
        StatusChanged?.Invoke(this, m_status);
      }
    }

    // Mode
    public OperatingMode Mode
    {
      get { return m_mode; }
      set { m_mode = value; }
    }

    // RTFInfo
    public RTFInfo RTFInfo
    {
      get {  return m_rtf.Info; }
    }


    // Alarms
    public ReadOnlyDictionary<RangerAlarmID, Alarm> Alarms
    {
      get
      {
        // m_info is null until the first poll after the RTF opens.
        if (m_info == null) throw new CoreException("Ranger waiting for RTF poll");
        return m_info.Alarms;
      }
    }

    /// <summary>
    /// Subscriptions go straight to the underlying RTF's StatusUpdate event.
    /// </summary>
    public event RTF.StatusUpdateHandler StatusUpdate
    {
      add { m_rtf.StatusUpdate += value; }
      remove { m_rtf.StatusUpdate -= value; }
    }

    public RTF _rtf
    {
      get
      {
        return m_rtf;
      }
    }

  }
}
