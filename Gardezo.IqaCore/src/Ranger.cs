/*
 * Wraps an RTF device for the instrument. It connects over USB or PDP network streams and drives a
 * 12 V supply through an optional serial-port XPanda controller. It tracks power state and
 * republishes RTF alarms and temperature with each measurement. Activate attaches device-detection
 * and power handlers, and detection opens the linked or first device, cycling the USB port between
 * failed attempts. Each MeasurementInfo builds a RangerInfo, diffs its alarms against the previous
 * one and queues it as an application message, which is forwarded to Info subscribers. Calibration
 * date updates run as save, store, then verify, with progress reported in two halves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Threading;
using Gardezo.FtdiSharp;
using Gardezo.Pdp;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.RtfCore;
using IqaConfiguration = Gardezo.IqaCore.Configuration;

namespace Gardezo.IqaCore {

  /// <summary>
  /// Snapshot built per measurement: AlarmFlags is the raw bit set, Alarms the active-alarm map
  /// derived from it by Ranger.ProcessAlarms, and AlarmsChanged whether that map differs from the
  /// previous snapshot.
  /// </summary>
  public class RangerInfo : CoreEvent
  {
		private RangerAlarmId m_alarmFlags = 0;
    private bool m_alarmsChanged;
    private double m_temperature_degC;

    /// <summary>
    /// Starts empty so a fresh instance serves as a no-alarm baseline when there is no earlier
    /// snapshot.
    /// </summary>
    private ReadOnlyDictionary<RangerAlarmId, Alarm> m_alarms = new ReadOnlyDictionary<RangerAlarmId, Alarm>(new Dictionary<RangerAlarmId, Alarm>());

		internal RangerInfo()
		{
		}

    internal RangerAlarmId AlarmFlags
    {
      get => this.m_alarmFlags;
      set => this.m_alarmFlags = value;
    }

    public ReadOnlyDictionary<RangerAlarmId, Alarm> Alarms
    {
      get => this.m_alarms;
      internal set => this.m_alarms = value;
    }

    public bool AlarmsChanged
    {
      get => this.m_alarmsChanged;
      internal set => this.m_alarmsChanged = value;
    }

    public double Temperature_degC
    {
      get => this.m_temperature_degC;
      internal set => this.m_temperature_degC = value;
    }
  }

  public class Ranger
  {
    /// <summary>
    /// When set, device detection opens only this serial; if it is not among detected USB devices,
    /// LinkedRtfIpAddress is tried over PDP port 9997.
    /// </summary>
    public string LinkedRtfSerial;
    public string LinkedRtfIpAddress;

    public delegate void StatusChangedEventHandler(Ranger sender, Ranger.State status);

    public delegate void ErrorHandler(Ranger sender, string message, Exception e);

    public delegate void ClosedHandler(Ranger sender, string message, Exception e);

    public delegate void RTFCalibrationUpdatedHandler(Ranger sender, bool success);

    public delegate void RTFCalUpdateProgressHandler(Ranger sender, int progress);

    public delegate void InfoEventHandler(Ranger ranger, RangerInfo info);

    /// <summary>
    /// Upper bound in ms that EnablePower polls for the RTF to leave the Off state after switching
    /// 12 V on.
    /// </summary>
    private const int POWER_TIMEOUT_ms = 200;
    /// <summary>
    /// Raw transmitter power in mV above which RF counts as on for the RTF indicator.
    /// </summary>
    private const ushort RF_LED_LEVEL = 100;
    private readonly Iqa m_iqa;
    private readonly RTF m_rtf;
    private RangerInfo m_info;
    private Ranger.State m_status;
    private SerialPort m_serialPort;
    /// <summary>
    /// True only when a serial port was given and the initial OFF_12V probe got its echo;
    /// XPandaControl does nothing otherwise.
    /// </summary>
    private bool m_useXPanda;
    private Ranger.OperatingMode m_mode;
    /// <summary>
    /// With m_verifyingCalibration, tracks the update phases: updating during save and store,
    /// verifying after the Store transfer completes; both clear when verification finishes.
    /// </summary>
    private bool m_updatingCalibration;
    private bool m_verifyingCalibration;
    private bool m_rfOn;

    public event Ranger.StatusChangedEventHandler StatusChanged;

    public event Ranger.ErrorHandler Error;

    public event EventHandler Opened;

    public event Ranger.ClosedHandler Closed;

    public event Ranger.RTFCalibrationUpdatedHandler RTFCalibrationUpdated;

    public event Ranger.RTFCalUpdateProgressHandler RTFCalUpdateProgress;

    public event Ranger.InfoEventHandler Info;

    /// <summary>
    /// Registers the USB and PDP stream factories under the names later used in connection strings,
    /// then subscribes to queue and RTF events; detection and power handlers are added by Activate
    /// instead.
    /// </summary>
    internal Ranger(Iqa iqa, RTF rtf)
    {
      this.m_iqa = iqa;
      this.m_rtf = rtf;
      this.m_rtf.AddStreamFactory(new FtUsbStreamFactory("RtfUsb", Gardezo.Platform.Protoman.DeviceType.Rtf));
      this.m_rtf.AddStreamFactory(new PdpStreamFactory("RtfPdp"));
      this.m_iqa.MessageQueue.L1CoreMessage += this.OnL1CoreMessage;
      this.m_iqa.MessageQueue.ApplicationMessage += this.OnApplicationMessage;
      this.m_rtf.Opened += new RTF.OpenedHandler(this.OnOpened);
      this.m_rtf.Closed += new RTF.ClosedHandler(this.OnClosed);
      this.m_rtf.Error += new RTF.ErrorHandler(this.OnError);
      this.m_rtf.StatusUpdate += new RTF.StatusUpdateHandler(this.OnRtfStatusUpdate);
      this.m_rtf.Calibration.TransferComplete += new RtfCore.Calibration.TransferCompleteEventHandler(this.OnCalibrationTransferComplete);
      this.m_rtf.Calibration.VerifyComplete += new RtfCore.Calibration.VerifyCompleteEventHandler(this.OnCalibrationVerifyComplete);
    }

    public ReadOnlyDictionary<RangerAlarmId, Alarm> Alarms
    {
      get
      {
        // Throws until the first measurement after opening has produced a RangerInfo.
        return this.m_info == null ? throw new CoreException("Ranger waiting for RTF poll") : this.m_info.Alarms;
      }
    }

    public Ranger.State Status
    {
      get => this.m_status;
      // Raises StatusChanged on every assignment, even when the value is unchanged.
      private set
      {
        this.m_status = value;
        StatusChangedEventHandler statusChanged = this.StatusChanged;
        if (statusChanged == null)
          return;
        statusChanged(this, this.m_status);
      }
    }

    public Ranger.OperatingMode Mode
    {
      set => this.m_mode = value;
      get => this.m_mode;
    }

    /// <summary>
    /// Network activation connects directly over PDP using the parsed address and port; a parse or
    /// connect failure is reported through Error rather than thrown.
    /// </summary>
    public void Activate(string ipAddress, string port)
    {
      try
      {
        this.m_iqa.Logger.LogInfo("[Ranger] Activate Ranger using IP: " + ipAddress + ", Port " + port + ".");
        this.m_rtf.Connect(RtfConnectionStrings.Pdp("RtfPdp", IPAddress.Parse(ipAddress), int.Parse(port)));
        this.m_rtf.DeviceDetection += new RTF.DeviceDetectionHandler(this.OnDeviceDetection);
        this.m_rtf.PowerChanged += new RTF.PowerChangeHandler(this.OnPowerChanged);
      }
      catch (Exception ex)
      {
        this.OnError(this.m_rtf, ex.Message, ex);
      }
    }

    /// <summary>
    /// USB activation probes the XPanda by sending OFF_12V, and any failure disables XPanda use so
    /// power control is skipped; it then starts a device scan whose results arrive through the
    /// detection handler just attached.
    /// </summary>
    public void Activate(SerialPort port)
    {
      this.m_iqa.Logger.LogInfo("[Ranger] Activate Ranger using USB. Power Control Serial Port: " + port);
      this.m_serialPort = port;
      if (this.m_serialPort != null)
      {
        // Keeps each echo wait short; XPandaControl swallows the timeout and retries.
        this.m_serialPort.ReadTimeout = 50;
        try
        {
          this.m_useXPanda = true;
          this.XPandaControl(Ranger.XPandaCommand.OFF_12V);
        }
        catch
        {
          this.m_useXPanda = false;
        }
      }
      else
        this.m_useXPanda = false;
      this.m_rtf.DeviceDetection += new RTF.DeviceDetectionHandler(this.OnDeviceDetection);
      this.m_rtf.PowerChanged += new RTF.PowerChangeHandler(this.OnPowerChanged);
      this.m_rtf.DeviceScan();
    }

    /// <summary>
    /// Close errors are ignored so the detection and power handlers are detached in every case.
    /// </summary>
    public void Deactivate()
    {
      this.m_iqa.Logger.LogInfo("[Ranger] Deactivate Ranger.");
      try
      {
        this.m_rtf.RFIndicatorOn = false;
        this.m_rtf.Close();
      }
      catch
      {
      }
      this.m_rtf.DeviceDetection -= new RTF.DeviceDetectionHandler(this.OnDeviceDetection);
      this.m_rtf.PowerChanged -= new RTF.PowerChangeHandler(this.OnPowerChanged);
    }

    private void OnError(RTF sender, string message, Exception e)
    {
      Ranger.ErrorHandler error = this.Error;
      if (error == null)
        return;
      error(this, message, e);
    }

    /// <summary>
    /// Does nothing if already open. With a linked serial it opens only that device; without one,
    /// and outside PimServerMode, it opens the first detected device.
    /// </summary>
    private void OnDeviceDetection(RTF sender, List<string> devices)
    {
      this.m_iqa.Logger.LogInfo("[Ranger] Device Detection - Device List: " + string.Join(", ", devices.ToArray()));
      if (this.m_rtf.IsOpened)
        return;
      if (!string.IsNullOrEmpty(this.LinkedRtfSerial))
      {
        if (devices.Contains(this.LinkedRtfSerial))
        {
          this.m_iqa.Logger.LogInfo("[Ranger] Open RTF " + this.LinkedRtfSerial);
          // Up to three attempts; after each failure the USB port is cycled and 3 s pass before
          // the next.
          for (int index = 0; index < 3; ++index)
          {
            try
            {
              this.m_rtf.Connect(RtfConnectionStrings.Usb("RtfUsb", this.LinkedRtfSerial));
            }
            catch (Exception ex)
            {
              this.OnError(this.m_rtf, ex.Message, ex);
            }
            if (this.m_rtf.IsOpened)
              break;
            this.m_iqa.Logger.LogWarning("[Ranger] Failed to open RTF " + this.LinkedRtfSerial + ". Cycling USB port and retrying.");
            FTDIUtil.CycleUSBPort(this.LinkedRtfSerial);
            Thread.Sleep(3000);
          }
        }
        else
        {
          // Linked serial not seen on USB: try PDP by IP instead and stamp the expected serial on
          // the RTF.
          if (this.LinkedRtfIpAddress == null)
            return;
          try
          {
            this.m_iqa.Logger.LogInfo("[Ranger] Opening RTF using IP address " + this.LinkedRtfIpAddress + ".");
            this.m_rtf.Connect(RtfConnectionStrings.Pdp("RtfPdp", IPAddress.Parse(this.LinkedRtfIpAddress), 9997));
            this.m_rtf.SerialNumber = this.LinkedRtfSerial;
          }
          catch (Exception ex)
          {
            this.OnError(this.m_rtf, ex.Message, ex);
          }
        }
      }
      else if (this.m_mode != Ranger.OperatingMode.PimServerMode)
      {
        if (devices.Count <= 0)
          return;
        for (int index = 0; index < 3; ++index)
        {
          try
          {
            this.m_rtf.Connect(RtfConnectionStrings.Usb("RtfUsb", devices[0]));
          }
          catch (Exception ex)
          {
            this.OnError(this.m_rtf, ex.Message, ex);
          }
          if (this.m_rtf.IsOpened)
            break;
          this.m_iqa.Logger.LogWarning("[Ranger] Failed to open RTF " + devices[0] + ". Cycling USB port and retrying.");
          FTDIUtil.CycleUSBPort(devices[0]);
          Thread.Sleep(3000);
        }
      }
    }

    /// <summary>
    /// Rejects models absent from the instrument's RTF configuration. Off power calls EnablePower,
    /// which sets PowerFail itself if power does not come up; on success Status is not set here.
    /// </summary>
    private void OnOpened(RTF sender, string remoteVersion)
    {
      try
      {
        if (!this.m_iqa.Configuration.RTF.ContainsKey(this.Model))
          throw new Exception("The connected RTF (" + sender.SerialNumber + ") is not supported by this instrument.");
        switch (this.m_rtf.PowerStatus)
        {
          case RTF.PowerState.On:
            this.Status = Ranger.State.PowerOn;
            break;
          case RTF.PowerState.Off:
            this.EnablePower();
            break;
          case RTF.PowerState.Floating:
            this.Status = Ranger.State.PowerDisconnected;
            break;
        }
        this.m_iqa.Logger.LogInfo(string.Format("[Ranger] RTF opened - {0}. State - {1}. Version - {2}", sender.SerialNumber, sender.PowerStatus, remoteVersion));
        EventHandler opened = this.Opened;
        if (opened == null)
          return;
        opened(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        this.OnError(this.m_rtf, ex.Message, ex);
      }
    }

    /// <summary>A failed power command is reported, so the caller still updates Status.</summary>
    private void ReportingErrors(Action command)
    {
      try
      {
        command();
      }
      catch (Exception ex)
      {
        this.OnError(this.m_rtf, ex.Message, ex);
      }
    }

    /// <summary>
    /// Off after PowerOn switches 12 V off and sets PowerFail; Off while PowerDisconnected
    /// re-enables power. Floating maps to PowerDisconnected, cutting 12 V first if it had been on.
    /// </summary>
    private void OnPowerChanged(RTF sender, RTF.PowerState powerState)
    {
      switch (powerState)
      {
        case RTF.PowerState.On:
          this.Status = Ranger.State.PowerOn;
          break;
        case RTF.PowerState.Off:
          if (this.Status == Ranger.State.PowerOn)
          {
            this.ReportingErrors(() => this.XPandaControl(Ranger.XPandaCommand.OFF_12V));
            this.Status = Ranger.State.PowerFail;
            break;
          }
          if (this.Status == Ranger.State.PowerDisconnected)
          {
            this.ReportingErrors(() => this.EnablePower());
            break;
          }
          break;
        case RTF.PowerState.Floating:
          if (this.Status == Ranger.State.PowerOn)
            this.ReportingErrors(() => this.XPandaControl(Ranger.XPandaCommand.OFF_12V));
          this.Status = Ranger.State.PowerDisconnected;
          break;
      }
      this.m_iqa.Logger.LogInfo(string.Format("[Ranger] RTF ({0}) Power State Changed - {1}", sender.SerialNumber, powerState));
    }

    /// <summary>
    /// Switches 12 V on and polls every 50 ms until the RTF leaves Off or POWER_TIMEOUT_ms elapses;
    /// a response after 120 ms is seen on the third poll, near 150 ms. On timeout it turns 12 V
    /// back off and sets PowerFail. XPanda failures propagate to the caller.
    /// </summary>
    private bool EnablePower()
    {
      this.m_iqa.Logger.LogInfo("[Ranger] RTF (" + this.m_rtf.SerialNumber + ") Enable Power");
      int tickCount = Environment.TickCount;
      this.XPandaControl(Ranger.XPandaCommand.ON_12V);
      do
      {
        Thread.Sleep(50);
      }
      while (this.m_rtf.PowerStatus == RTF.PowerState.Off && Environment.TickCount - tickCount < POWER_TIMEOUT_ms);
      if (this.m_rtf.PowerStatus != RTF.PowerState.Off)
        return true;
      this.XPandaControl(Ranger.XPandaCommand.OFF_12V);
      this.Status = Ranger.State.PowerFail;
      return false;
    }

    /// <summary>
    /// Cuts 12 V best-effort before setting Disconnected, which IsOpened also checks.
    /// </summary>
    private void OnClosed(RTF sender, string message, Exception e)
    {
      this.m_iqa.Logger.LogInfo("[Ranger] RTF (" + sender.SerialNumber + ") Closed. " + message);
      try
      {
        this.XPandaControl(Ranger.XPandaCommand.OFF_12V);
      }
      catch
      {
      }
      this.Status = Ranger.State.Disconnected;
      Ranger.ClosedHandler closed = this.Closed;
      if (closed == null)
        return;
      closed(this, message, e);
    }

    /// <summary>
    /// Sends the command byte and expects it echoed back. The post-increment check allows four
    /// writes in all, with read timeouts counted as no echo; CoreException is thrown when none
    /// match.
    /// </summary>
    public void XPandaControl(Ranger.XPandaCommand command)
    {
      if (!this.m_useXPanda || this.m_serialPort == null)
        return;
      int retries = 0;
      int response = -1;
      do
      {
        this.m_serialPort.Write(new byte[1]
        {
          (byte) command
        }, 0, 1);
        try
        {
          response = this.m_serialPort.ReadByte();
        }
        catch
        {
        }
        if (response == (byte) command)
          return;
      }
      while (retries++ < 3);
      throw new CoreException("XPanda command failed.");
    }

    /// <summary>
    /// Per measurement: refresh the RF indicator, then, if open, build a new RangerInfo, diff
    /// alarms, fold the change flag and alarm count into the measurement, and queue the snapshot.
    /// Sweep messages only refresh the indicator.
    /// </summary>
    private void OnL1CoreMessage(IMessage o)
    {
      MeasurementInfo measurementInfo = o as MeasurementInfo;
      if (measurementInfo != null)
      {
        this.UpdateRfOn();
        try
        {
          if (this.IsOpened)
          {
            RTFInfo info = this.m_rtf.Info;
            RangerInfo oldInfo = this.m_info;
            // The RTF alarm bits are reinterpreted as RangerAlarmId bit for bit.
            this.m_info = new RangerInfo()
            {
              AlarmFlags = (RangerAlarmId) (uint) info.Alarms,
              Temperature_degC = info.Temperature
            };
            this.ProcessAlarms(oldInfo);
            measurementInfo.AlarmsChanged |= this.m_info.AlarmsChanged;
            measurementInfo.AlarmsCount += this.m_info.Alarms.Count;
            try
            {
              // An InvalidOperationException from queuing is ignored, so the measurement still
              // carries the alarm data.
              this.m_iqa.MessageQueue.QueueApplicationMessage(this.m_info);
            }
            catch (InvalidOperationException)
            {
            }
          }
        }
        catch (ConnectionException ex)
        {
          this.m_iqa.Logger.LogError("[Ranger] RTF Connection Exception", ex);
        }
      }
      else
      {
        if (!(o is Gardezo.IqaCore.Sweeping.SweepInfo))
          return;
        this.UpdateRfOn();
      }
    }

    /// <summary>
    /// RF counts as on when any transmitter has a tone on or raw power above RF_LED_LEVEL; the
    /// indicator is written only on change and only while open.
    /// </summary>
    private void UpdateRfOn()
    {
      try
      {
        bool isRfOn = false;
        foreach (TransmitterID key in Enum.GetValues(typeof (TransmitterID)))
        {
          Transmitter transmitter = this.m_iqa.Transmitter[key];
          if (transmitter.ToneOn || transmitter.RawPower_mV > RF_LED_LEVEL)
          {
            isRfOn = true;
            break;
          }
        }
        if (this.m_rfOn == isRfOn || !this.IsOpened)
          return;
        this.m_rfOn = isRfOn;
        this.m_rtf.RFIndicatorOn = isRfOn;
      }
      catch (Exception ex)
      {
        this.OnError(this.m_rtf, ex.Message, ex);
      }
    }

    /// <summary>
    /// Delivers snapshots queued by OnL1CoreMessage to Info subscribers from the
    /// application-message side.
    /// </summary>
    private void OnApplicationMessage(IMessage o)
    {
      RangerInfo ranger = o as RangerInfo;
      if (ranger == null)
        return;
      Ranger.InfoEventHandler info = this.Info;
      if (info == null)
        return;
      info(this, ranger);
    }

    /// <summary>
    /// Adds the Temperature bit when temperature exceeds the model's maximum, then compares with
    /// the previous flags. Each differing bit adds or removes its alarm. For example, old Iqa12vLow
    /// and new Iqa12vLow plus Temperature add only a Temperature entry carrying limit and reading,
    /// while Iqa12vLow stays from the copied map.
    /// </summary>
    private void ProcessAlarms(RangerInfo oldInfo)
    {
      IqaConfiguration.RTFAlarmData alarms = ((Dictionary<string, IqaConfiguration.RTFData>) this.m_iqa.Configuration.RTF)[this.m_rtf.Model].Alarms;
      // No previous snapshot: compare against an empty one, so every set bit counts as a change.
      if (oldInfo == null)
        oldInfo = new RangerInfo();
      RangerAlarmId alarmFlags = this.m_info.AlarmFlags;
      if (this.m_info.Temperature_degC > alarms.MaxTemperature_degC)
        alarmFlags |= RangerAlarmId.Temperature;
      // Reuses the old map, so a Temperature alarm keeps its first reading while the flag stays
      // set.
      if (alarmFlags == oldInfo.AlarmFlags)
      {
        this.m_info.AlarmFlags = oldInfo.AlarmFlags;
        this.m_info.Alarms = oldInfo.Alarms;
        this.m_info.AlarmsChanged = false;
      }
      else
      {
        long changedBits = (long) alarmFlags ^ (long) oldInfo.AlarmFlags;
        // Copies the old map so alarms whose bits did not change keep their entries.
        Dictionary<RangerAlarmId, Alarm> newAlarms = new Dictionary<RangerAlarmId, Alarm>(oldInfo.Alarms);
        bool alarmsChanged = false;
        if ((changedBits & 1L) != 0L)
        {
          alarmsChanged = true;
          if ((alarmFlags & RangerAlarmId.Iqa12vLow) != RangerAlarmId.None)
            newAlarms.Add(RangerAlarmId.Iqa12vLow, Alarm.Null);
          else
            newAlarms.Remove(RangerAlarmId.Iqa12vLow);
        }
        if ((changedBits & 2L) != 0L)
        {
          alarmsChanged = true;
          if ((alarmFlags & RangerAlarmId.Iqa12vHigh) != RangerAlarmId.None)
            newAlarms.Add(RangerAlarmId.Iqa12vHigh, Alarm.Null);
          else
            newAlarms.Remove(RangerAlarmId.Iqa12vHigh);
        }
        if ((changedBits & 4L) != 0L)
        {
          alarmsChanged = true;
          if ((alarmFlags & RangerAlarmId.SwitchFail) != RangerAlarmId.None)
            newAlarms.Add(RangerAlarmId.SwitchFail, Alarm.Null);
          else
            newAlarms.Remove(RangerAlarmId.SwitchFail);
        }
        if ((changedBits & 8L) != 0L)
        {
          alarmsChanged = true;
          if ((alarmFlags & RangerAlarmId.Temperature) != RangerAlarmId.None)
          {
            newAlarms.Add(RangerAlarmId.Temperature, new Alarm(null, alarms.MaxTemperature_degC, this.m_info.Temperature_degC));
          }
          else
            newAlarms.Remove(RangerAlarmId.Temperature);
        }
        this.m_info.AlarmFlags = alarmFlags;
        this.m_info.Alarms = new ReadOnlyDictionary<RangerAlarmId, Alarm>(newAlarms);
        this.m_info.AlarmsChanged = alarmsChanged;
      }
    }

    /// <summary>
    /// Calibration file path in the calibration app-data folder, named from the RTF serial.
    /// </summary>
    private string AceFilename
    {
      get => this.Calibration.AppDataPath + Path.DirectorySeparatorChar.ToString() + this.m_rtf.SerialNumber + "_ace.rcf";
    }

    /// <summary>
    /// Requires an open RTF with the matching serial; older dates are only logged.
    /// m_updatingCalibration is set before saving and storing so the following transfer and status
    /// events count as update progress.
    /// </summary>
    public bool SetRtfCalibrationDate(DateTime calDate, DateTime calDueDate, string rtfSerialNumber)
    {
      if (!this.IsOpened)
        throw new InvalidOperationException("RTF must be opened to set the calibration data.");
      if (this.SerialNumber != rtfSerialNumber)
        throw new InvalidOperationException(string.Format("Connected RTF serial number ({0}) does not match {1}.", this.SerialNumber, rtfSerialNumber));
      if (this.Calibration.CalDate > calDate)
        this.m_iqa.Logger.LogDebug(string.Format("RTF {0} - New calibration date ({1}) is older than existing date ({2})", this.m_rtf.SerialNumber, calDate, this.Calibration.CalDate));
      if (this.Calibration.DueDate > calDueDate)
        this.m_iqa.Logger.LogDebug(string.Format("RTF {0} - New calibration due date ({1}) is older than existing due date ({2})", this.m_rtf.SerialNumber, calDueDate, this.Calibration.DueDate));
      this.m_updatingCalibration = true;
      this.Calibration.CalDate = calDate;
      this.Calibration.DueDate = calDueDate;
      this.Calibration.Save(this.AceFilename);
      this.Calibration.Store();
      this.m_iqa.Logger.LogDebug(string.Format("RTF {0} - New calibration date saved {1}", this.m_rtf.SerialNumber, calDate));
      return true;
    }

    /// <summary>
    /// Maps store progress to 0–50 and verify progress to 50–100; verify at 40 reports 70. Updates
    /// with an empty description are dropped.
    /// </summary>
    private void OnRtfStatusUpdate(RTF sender, string description, int progress)
    {
      if (string.IsNullOrEmpty(description))
        return;
      if (this.m_updatingCalibration)
      {
        Ranger.RTFCalUpdateProgressHandler calUpdateProgress = this.RTFCalUpdateProgress;
        if (calUpdateProgress == null)
          return;
        calUpdateProgress(this, progress / 2);
      }
      else
      {
        if (!this.m_verifyingCalibration)
          return;
        Ranger.RTFCalUpdateProgressHandler calUpdateProgress = this.RTFCalUpdateProgress;
        if (calUpdateProgress == null)
          return;
        calUpdateProgress(this, 50 + (progress / 2));
      }
    }

    /// <summary>
    /// Finishes an update only when verification was started by OnCalibrationTransferComplete;
    /// clears both phase flags before raising RTFCalibrationUpdated with the verify result.
    /// </summary>
    private void OnCalibrationVerifyComplete(object sender, bool result, Exception exception)
    {
      if (exception != null)
        this.m_iqa.Logger.LogError("RTF Calibration Verify Exception.", exception);
      this.m_iqa.Logger.LogDebug(string.Format("RTF Calibration Verify Complete. Success: {0}", result));
      if (!this.m_verifyingCalibration)
        return;
      this.m_iqa.Logger.LogDebug(string.Format("RTF Calibration Update Complete. Success: {0}", result));
      this.m_updatingCalibration = false;
      this.m_verifyingCalibration = false;
      Ranger.RTFCalibrationUpdatedHandler calibrationUpdated = this.RTFCalibrationUpdated;
      if (calibrationUpdated == null)
        return;
      calibrationUpdated(this, result);
    }

    /// <summary>
    /// After a Store transfer during an update, switches to the verifying phase and starts
    /// verification; other modes, and transfers outside an update, are only logged.
    /// </summary>
    private void OnCalibrationTransferComplete(object sender, RtfCore.Calibration.TransferMode mode, Exception exception)
    {
      if (exception != null)
        this.m_iqa.Logger.LogError("RTF Calibration Transfer Exception.", exception);
      this.m_iqa.Logger.LogDebug(string.Format("RTF Calibration Transfer Complete. Mode: {0}", mode));
      if (!this.m_updatingCalibration || mode != RtfCore.Calibration.TransferMode.Store)
        return;
      this.m_verifyingCalibration = true;
      this.m_updatingCalibration = false;
      this.m_rtf.Calibration.Verify();
    }

    public RtfCore.Calibration Calibration => this.m_rtf.Calibration;

    public Gardezo.RtfCore.Configuration Configuration => this.m_rtf.Configuration;

    public Reflectometer Reflectometer => this.m_rtf.Reflectometer;

    public string Model => this.m_rtf.Model;

    public string Build => this.m_rtf.Build;

    public string SerialNumber => this.m_rtf.SerialNumber;

    /// <summary>
    /// False once OnClosed has set Disconnected, even if the RTF itself still reports open.
    /// </summary>
    public bool IsOpened => this.m_rtf.IsOpened && this.Status != Ranger.State.Disconnected;

    public RTFInfo RTFInfo => this.m_rtf.Info;

    /// <summary>
    /// Subscribers see the RTF's raw progress, not the halved values from RTFCalUpdateProgress.
    /// </summary>
    public event RTF.StatusUpdateHandler StatusUpdate
    {
      add => this.m_rtf.StatusUpdate += value;
      remove => this.m_rtf.StatusUpdate -= value;
    }

    public RTF _rtf => this.m_rtf;

    public enum State
    {
      Disconnected,
      PowerDisconnected,
      PowerFail,
      PowerOn,
      Disabled,
    }

    public enum OperatingMode
    {
      IqaMode,
      PimServerMode,
      Online,
      SyncToPimIba,
    }

    /// <summary>
    /// Each value is written as one byte and must come back as the echo.
    /// </summary>
    public enum XPandaCommand : byte
    {
      OFF_12V,
      ON_12V,
    }
  }

}
