/*
 * Drives one BPIM transceiver. The constructor wires an Iqa core instance to the configuration,
 * calibration, log files and the transmitter and sweeper wrappers, and Start then opens the FTDI
 * chip that carries the unit's hardware switches. Whenever an alarm is added or removed or the
 * receiver changes band, BitBang recomputes an 8-bit CBUS bit-bang pattern from the band state and
 * m_alarmOn and writes it to that chip, with m_usbLock serializing the writes.
 */
using Gardezo.BpimCore;
using Gardezo.FtdiSharp;
using Gardezo.IqaCore;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Console = System.Console;
using LogLevel = NLog.LogLevel;

namespace Gardezo.BpimCore.Transceiver;

public class BpimTransceiver : AbstractTransceiver
{
    private readonly string m_deviceSerialNumber;
    /// <summary>
    /// Stays null until Start runs, so BitBang calls triggered by events before then write nothing.
    /// </summary>
    private FTUSB? m_ftusb;
    private readonly object m_usbLock = new object();

    public BpimTransceiver(string serialNumber, string deviceSerialNumber, string configuration, string calibration, string logFolder, LogLevel logLevel)
    {
        SerialNumber = serialNumber;
        m_deviceSerialNumber = deviceSerialNumber;
        // The device serial number addresses the USB link; SerialNumber only names the log folder
        // and files.
        m_connectionString = IqaConnectionStrings.BpimUsb("IqaUsb", deviceSerialNumber, 115200, false);
        m_configPath = Path.GetDirectoryName(configuration);
        m_logPath = Path.Combine(logFolder, SerialNumber);
        // A log folder that cannot be created is only reported on the console, and construction
        // carries on.
        try
        {
            Directory.CreateDirectory(m_logPath);
        }
        catch
        {
            Console.WriteLine($"Unable to create folder ({m_logPath})");
        }
        CoreLogFileName = Path.Combine(m_logPath, $"{SerialNumber}_Core.txt");
        DLogFileName = Path.Combine(m_logPath, $"{SerialNumber}_DLog.db");
        Configuration = new TransceiverConfiguration(configuration);

        Iqa = new Gardezo.IqaCore.Iqa(null, null, null, null, CoreLogFileName, logLevel);

        try
        {
            // A calibration that fails to load leaves Calibration null and is logged, so
            // construction still completes.
            Calibration = new TransceiverCalibration(serialNumber, calibration, Configuration);
        }
        catch (Exception ex)
        {
            Calibration = null;
            Logger.LogError($"Unable to read Transceiver Calibration ({calibration}).", ex);
        }

        Alarms = new List<AlarmDefinition>();

        AlarmAdded += (_, _) =>
        {
            BitBang();
        };

        AlarmRemoved += (_, _) =>
        {
            BitBang();
        };

        Iqa.Configuration = Configuration;

        Iqa.Receiver.HighBandChanged += (_, _) =>
        {
            BitBang();
        };

        Iqa.MeasurementComplete += OnMeasurementComplete;

        Iqa.Sweeper.Info += (_, info) =>
        {
            UpdateRfOn();
        };

        Iqa.Exception += (iqa, ex) =>
        {
            OnException(new(ex));
        };

        Iqa.Closed += (iqa, info) =>
        {
            Console.WriteLine("BPIM Transceiver Connection Closed: {0}", info.Message);
            OnClosed(new(info));
        };

        Tx = new Dictionary<TransmitterID, ITransmitter>();
        foreach (var transmitter in Iqa.Transmitter)
        {
            Tx.Add(transmitter.Key, new IQATransmitter(transmitter.Value));
        }

        Sweeper = new IqaSweeper(Iqa.Sweeper);
#pragma warning disable CS0618 // Type or member is obsolete
        Iqa.Sweeper.LogFileName = Path.Combine(m_logPath, "PIMSweepLog.txt");
#pragma warning restore CS0618 // Type or member is obsolete

        SupportedRtfModels = new List<string>();
        Ranger = null;
        RangerStatus = Gardezo.IqaCore.Ranger.State.Disabled;
    }

    public override void Start()
    {
        base.Start();
        m_ftusb = FTUSB.CreateBySerialNumber(m_deviceSerialNumber);
        // Writes the initial switch pattern once the device object exists; an FTDIException raised
        // after three failed attempts propagates out of Start.
        BitBang();
    }

    private void BitBang()
    {
        if (m_ftusb != null)
        {
            // The band bit is set when band switching is disabled or when the receiver is not in
            // high band.
            bool writeHighBit = Configuration.BandSwitchEnabled ? !Iqa.Receiver.HighBand : true;
            Logger.LogDebug($"Writing BPIM Transceiver FTDI switches. Alarm {m_alarmOn}, LowBand {writeHighBit}");

            // The eight flags are packed first to last into bits 7 down to 0. For example, with
            // the band bit set and m_alarmOn false the mask is 1001 1001 = 0x99; with the band bit
            // clear and m_alarmOn true it is 1001 0000 = 0x90.
            bool[] switches = { true, false, false, true, writeHighBit, false, false, !m_alarmOn };
            byte mask = 0;
            foreach (bool bit in switches)
            {
                mask <<= 1;
                if (bit)
                {
                    mask |= 1;
                }
            }

            int attempts = 0;
            bool success = false;
            string lastError = "";
            while (!success && attempts < 3)
            {
                try
                {
                    lock (m_usbLock)
                    {
                        // An already open device is written directly and left open. Otherwise it
                        // is opened just for this write and closed again, all inside the same
                        // lock, so concurrent callers cannot interleave open, write and close.
                        if (m_ftusb.IsOpen())
                        {
                            m_ftusb.SetBitMode(mask, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                        }
                        else
                        {
                            m_ftusb.Open(1000);
                            m_ftusb.SetBitMode(mask, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                            m_ftusb.Close();
                        }
                        success = true;
                        // Returning here on success means the check after the loop runs only once
                        // all three attempts have thrown.
                        return;
                    }
                }
                catch (FTDIException ex)
                {
                    lastError = ex.Message;
                    success = false;
                    attempts++;
                    // Each failure waits 100 ms before the next of at most three attempts.
                    Thread.Sleep(100);
                    Logger.LogError("Error writing BPIM Transceiver FTDI switches", ex);
                }
            }

            if (!success)
            {
                Logger.LogWarning("Failed to set BPIM Transceiver switches!");
                throw new FTDIException(lastError);
            }
        }
    }
}
