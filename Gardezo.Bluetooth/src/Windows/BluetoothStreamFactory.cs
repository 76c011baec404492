/*
 * Discovers classic Bluetooth devices on a background thread and reports each one once by name.
 * Each report carries a serial string holding the address, service UUID and name keys that
 * BluetoothStream reads back when Create builds a stream. Start and stop only toggle a shared
 * flag, which the thread checks between inquiry passes and between devices, and a lock guards the
 * list of names already reported. Removing a name reports it as gone and lets a later pass report
 * it again.
 */
using InTheHand.Net.Sockets;
using Gardezo.Platform.ProtoMan;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace Gardezo.Bluetooth.Windows;

public class BluetoothStreamFactory : StreamFactory
{
    private Guid _serviceUuid;
    private string _deviceNameRegex;
    private BluetoothClient _bluetoothClient;
    private Thread _discoveryThread;
    private List<string> _discovered = new List<string>();
    private object _lock = new object();
    private bool _discovering = false;
    private DeviceType _deviceType;

    /// <summary>
    /// Devices are reported as deviceType (the analysers' registry takes only iVA and iWA).
    /// </summary>
    public BluetoothStreamFactory(string name, Guid serviceUuid, string deviceNameRegex = null, DeviceType deviceType = DeviceType.ATAK) : base(name)
    {
        _serviceUuid = serviceUuid;
        _deviceNameRegex = deviceNameRegex;
        _deviceType = deviceType;
        _bluetoothClient = new BluetoothClient();
    }

    public override void StartDiscovery()
    {
        if (!_discovering)
        {
            _discovering = true;
            // If a stopped thread is still finishing its inquiry, setting the flag again lets that
            // thread continue instead of starting a second thread.
            if (_discoveryThread == null || !_discoveryThread.IsAlive)
            {
                _discoveryThread = new Thread(DiscoverDevices);
                _discoveryThread.Priority = ThreadPriority.Normal;
                _discoveryThread.IsBackground = true;
                _discoveryThread.Name = "BluetoothDiscovery";
                _discoveryThread.Start();
            }
        }
    }

    private void DiscoverDevices()
    {
        while (_discovering)
        {
            // Each call runs a full inquiry and blocks until it completes, so StopDiscovery takes
            // effect only after the current pass or at the next device in its results.
            var discovered = _bluetoothClient.DiscoverDevices();
            foreach (var device in discovered)
            {
                if (!_discovering)
                {
                    break;
                }
                var name = device.DeviceName;
                // A null or empty pattern accepts every device name.
                if (string.IsNullOrEmpty(_deviceNameRegex) || Regex.IsMatch(name, _deviceNameRegex))
                {
                    bool isNew;
                    lock (_lock)
                    {
                        // Devices are deduplicated by name, so a second device whose name was
                        // already reported is not reported.
                        isNew = !_discovered.Contains(name);
                        if (isNew)
                        {
                            _discovered.Add(name);
                        }
                    }
                    if (isNew)
                    {
                        // The serial string is made of key=value pairs joined by semicolons,
                        // beginning with the STREAM key set to this factory's name.
                        var serial = $"{STREAM}={Name};{BluetoothStream.DEVICE_ADDRESS}={device.DeviceAddress};{BluetoothStream.SERVICE_UUID}={_serviceUuid};{BluetoothStream.DEVICE_NAME}={name}";
                        FireDeviceDiscovered(name, _deviceType, ConnectionType.Bluetooth, serial);
                    }
                }
            }
        }
    }

    public override void StopDiscovery()
    {
            lock (_lock)
            {
                _discovering = false;
            }
    }

    public override bool RemoveDiscoveredDevice(ConnectionParameters parameters)
    {
        var deviceName = parameters.GetString(BluetoothStream.DEVICE_NAME);
        bool removed;
        lock (_lock)
        {
            removed = _discovered.Remove(deviceName);
        }
        if (removed)
        {
            FireDeviceUndiscovered(deviceName, ConnectionType.Bluetooth);
            return true;
        }
        return false;
    }

    public override Stream Create(ConnectionParameters parameters)
    {
        return new BluetoothStream(parameters);
    }
}
