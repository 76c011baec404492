/*
 * Wraps one MCP USB driver and a TMP116 sensor bound to it, tracks the devices a monitor reports,
 * and exposes open, close, scan and temperature reads. Monitor events feed McpDeviceFound and
 * McpDeviceRemoved, which keep m_devices keyed by serial number and raise the public device
 * events. Open sets the I2C speed and then initialises the sensor before raising Opened.
 * Manufacturing and Diagnostics share the same driver instance.
 */
using Gardezo.McpUsb;
using Gardezo.Platform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.AceDriver
{
    public class Ace
    {
        public event EventHandler<McpDevice>? DeviceAdded;
        public event EventHandler<McpDevice>? DeviceRemoved;
        public event EventHandler<List<McpDevice>>? DeviceListChanged;
        public event EventHandler? Opened;
        public event EventHandler? Closed;

        /// <summary>
        /// Keyed by serial number, so a device reported twice is stored once and raises no second
        /// DeviceAdded.
        /// </summary>
        private readonly ConcurrentDictionary<string, McpDevice> m_devices = new();
        /// <summary>
        /// Serialises Open and Close; Open calls Close while holding it, which works because a C#
        /// lock is re-entrant on the same thread.
        /// </summary>
        private readonly object m_lock = new object();
        private readonly IMcpUsbDriver m_mcpUsbDriver;
        private readonly Tmp116 m_tmp116;
        private readonly IMcpMonitor m_mcpMonitor;
        private readonly ILevelledLogger? m_logger;

        public Ace(ILevelledLogger? logger = null)
        {
            m_logger = logger;
            m_mcpUsbDriver = Factories.CreateMcpUsbDriver();
            // The sensor is configured here, but nothing is sent to it until Init runs inside
            // Open.
            m_tmp116 = new Tmp116(m_mcpUsbDriver, TmpAddress.TmpGnd, TmpMod.ModCc, TmpConv.Conv15ms, TmpAvg.AvgNone);
            m_mcpMonitor = Factories.CreateMonitor();
            m_mcpMonitor.DeviceFound += McpDeviceFound;
            m_mcpMonitor.DeviceRemoved += McpDeviceRemoved;

            Manufacturing = new AceManufacturing(m_mcpUsbDriver);
            Diagnostics = new AceDiagnostics(m_mcpUsbDriver, m_tmp116);
        }

        public int Vid => m_mcpUsbDriver.Vid;
        public int Pid => m_mcpUsbDriver.Pid;
        public string SerialNumber => m_mcpUsbDriver.SerialNumber;
        public string Model => m_mcpUsbDriver.ProductDescriptor;
        public string Manufacturer => m_mcpUsbDriver.ManufacturerDescriptor;
        public bool IsOpen => m_mcpUsbDriver.IsOpen;
        public AceManufacturing Manufacturing { get; private set; }
        public AceDiagnostics Diagnostics { get; private set; }
        /// <summary>
        /// Returns a new list copied from the dictionary's values, so callers can keep it without
        /// affecting tracking; its order is not defined.
        /// </summary>
        public List<McpDevice> Devices => m_devices.Values.ToList();

        public void Open(McpDevice device)
        {
            m_logger?.LogDebug($"[Ace] Open ACE device {device.SerialNumber}");
            lock (m_lock)
            {
                // Reopening closes the current connection first, so subscribers see Closed before
                // the next Opened.
                if (IsOpen)
                {
                    m_logger?.LogDebug($"[Ace] IsOpen. Closing previous connection");
                    Close();
                }

                m_mcpUsbDriver.Open(device);
                // If the speed change fails, the driver is closed again and AceException is
                // thrown, so Opened is raised only after both the speed change and sensor Init
                // succeed; an exception from Init leaves the driver open without raising Opened.
                if (m_mcpUsbDriver.I2c.SetSpeed(Mcp2221I2cSpeed.Mcp2221I2cSpeedFm))
                {
                    m_tmp116.Init();
                    Opened?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    m_mcpUsbDriver.Close();
                    throw new AceException("Failed to set I2C speed. Closing device.");
                }
            }
        }

        public void Close()
        {
            m_logger?.LogDebug($"[Ace] Close.");
            lock (m_lock)
            {
                m_mcpUsbDriver.Close();
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Scan()
        {
            m_mcpMonitor.Scan();
        }

        public void StartScanning()
        {
            m_mcpMonitor.StartScanning();
        }

        public void StopScanning()
        {
            m_mcpMonitor.StopScanning();
        }

        /// <summary>
        /// If the sensor's data-ready flag is clear and it is not in shutdown, the previous reading
        /// is returned unchanged, which is null before the first successful read; read errors null
        /// both values and rethrow.
        /// </summary>
        public double? ReadTemperature_C()
        {
            m_tmp116.ReadTemperatue();
            return m_tmp116.TemperatureDegC;
        }

        public double? ReadTemperature_F()
        {
            m_tmp116.ReadTemperatue();
            return m_tmp116.TemperatureDegF;
        }

        /// <summary>
        /// One sensor read feeds both values, so the two figures come from the same sample, e.g.
        /// 25.0 and 77.0.
        /// </summary>
        public (double?, double?) ReadTemperature_C_F()
        {
            m_tmp116.ReadTemperatue();
            return (m_tmp116.TemperatureDegC, m_tmp116.TemperatureDegF);
        }

        /// <summary>
        /// DeviceListChanged receives a fresh snapshot taken after the add.
        /// </summary>
        private void McpDeviceFound(object? sender, McpDevice device)
        {
            m_logger?.LogDebug($"[Ace] Device found {device.SerialNumber}");
            if (m_devices.TryAdd(device.SerialNumber, device))
            {
                DeviceAdded?.Invoke(this, device);
                DeviceListChanged?.Invoke(this, Devices);
            }
        }

        private void McpDeviceRemoved(object? sender, McpDevice device)
        {
            // Removing the currently opened device closes it first, so Closed fires before
            // DeviceRemoved and DeviceListChanged.
            if (device.SerialNumber == SerialNumber)
            {
                Close();
            }

            m_logger?.LogDebug($"[Ace] Device removed {device.SerialNumber}");
            // Unknown serials are ignored without raising events.
            if (m_devices.TryRemove(device.SerialNumber, out _))
            {
                DeviceRemoved?.Invoke(this, device);
                DeviceListChanged?.Invoke(this, Devices);
            }
        }

        public class AceManufacturing
        {
            private readonly IMcpUsbDriver? m_mcpUsbDriver;

            /// <summary>
            /// Each access builds a new instance with no driver, whose members all throw
            /// PlatformNotSupportedException.
            /// </summary>
            public static AceManufacturing UnsupportedPlatform => new AceManufacturing(null);

            public AceManufacturing(IMcpUsbDriver? mcpUsbriver)
            {
                m_mcpUsbDriver = mcpUsbriver;
            }

            public bool ConfigureIo()
            {
                if (m_mcpUsbDriver == null)
                {
                    throw new PlatformNotSupportedException();
                }

                byte[] defaultDir = { 0x00, 0x00, 0x02, 0x03 };
                byte[] defaultOutVal = { 0x00, 0x00 };
                byte[] defaultTrim = { 0x00, 0x00 };       // Not used (Leave default)

                // The same three arrays are written to GPIO settings 0 and then 1; && skips the
                // second write when the first returns false.
                return m_mcpUsbDriver.Gpio.SetSettings(0, ref defaultDir, ref defaultOutVal, ref defaultTrim) &&
                       m_mcpUsbDriver.Gpio.SetSettings(1, ref defaultDir, ref defaultOutVal, ref defaultTrim);
            }

            public bool SetSerialNumber(string serialNumber)
            {
                return (m_mcpUsbDriver ?? throw new PlatformNotSupportedException()).SetSerialNumber(serialNumber);
            }

            public bool SetModel(string model)
            {
                return (m_mcpUsbDriver ?? throw new PlatformNotSupportedException()).SetProductDescriptor(model);
            }

            public bool SetManufacturer(string manufacturer)
            {
                return (m_mcpUsbDriver ?? throw new PlatformNotSupportedException()).SetManufacturerDescriptor(manufacturer);
            }

            public bool SetVidPid(int vid, int pid)
            {
                return (m_mcpUsbDriver ?? throw new PlatformNotSupportedException()).SetVidPid(vid, pid);
            }

            public bool Program(int vid, int pid, string serialNumber, string model, string manufacturer)
            {
                // Steps run in this order and stop at the first false; VID/PID is written last,
                // and earlier steps are not undone if a later one fails.
                return ConfigureIo() && SetSerialNumber(serialNumber) && SetModel(model) && SetManufacturer(manufacturer) && SetVidPid(vid, pid);
            }
        }

        public class AceDiagnostics
        {
            private IMcpUsbDriver? m_mcpUsbDriver;
            private Tmp116? m_tmp116;

            public static AceDiagnostics UnsupportedPlatform => new AceDiagnostics(null, null);

            public AceDiagnostics(IMcpUsbDriver? mcpUsbDriver, Tmp116? tmp116)
            {
                m_mcpUsbDriver = mcpUsbDriver;
                m_tmp116 = tmp116;
            }

            /// <summary>
            /// Each property throws PlatformNotSupportedException when its dependency is null, as
            /// in UnsupportedPlatform.
            /// </summary>
            public IMcpAdc Adc => m_mcpUsbDriver?.Adc ?? throw new PlatformNotSupportedException();
            public IMcpDac Dac => m_mcpUsbDriver?.Dac ?? throw new PlatformNotSupportedException();
            public Tmp116 Tmp116 => m_tmp116 ?? throw new PlatformNotSupportedException();
        }
    }
}
