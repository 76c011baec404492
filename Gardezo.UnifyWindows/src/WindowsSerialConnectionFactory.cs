/*
 * Keeps a map from COM port name to ConnectionInfo for attached devices matching IPA_VID and
 * IPA_PID, and raises ConnectionAdded and ConnectionRemoved as ports appear and disappear. Start
 * sets up two WMI watchers for USB hub creation and deletion and runs a first scan. Matching hub
 * events trigger another scan after a delay. Each scan cross-checks the registry's device
 * enumeration against the ports the system reports. All access to the map happens under m_lock,
 * and events are raised while that lock is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Gardezo.IpaCommon;
using Gardezo.Platform.ProtoMan;
using Wellebex.IpaHub;
using Microsoft.Win32;

namespace Gardezo.UnifyWindows;

/// <summary>
/// Watches USB hubs and tracks the serial ports that belong to IPA devices.
/// </summary>
public class WindowsSerialConnectionFactory : IConnectionFactory
{
    private const string IPA_VID = "1D6B";
    private const string IPA_PID = "0104";

    private ManagementEventWatcher m_usbInsertWatcher;
    private ManagementEventWatcher m_usbRemoveWatcher;
    /// <summary>
    /// Keyed by port name, for example "COM3"; each port has at most one entry.
    /// </summary>
    private Dictionary<string, ConnectionInfo> m_connections = new Dictionary<string, ConnectionInfo>();
    private object m_lock = new object();

    public WindowsSerialConnectionFactory()
    {
    }

    public event ConnectionEventHandler ConnectionAdded;
    public event ConnectionEventHandler ConnectionRemoved;

    public void Start()
    {
        try
        {
            // WMI polls for new Win32_USBHub instances every two seconds, as set by WITHIN 2.
            var insertQuery = new WqlEventQuery(
                "SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            m_usbInsertWatcher = new ManagementEventWatcher(insertQuery);
            m_usbInsertWatcher.EventArrived += OnUsbInsertedOrRemoved;

            var removeQuery = new WqlEventQuery(
                "SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            m_usbRemoveWatcher = new ManagementEventWatcher(removeQuery);
            m_usbRemoveWatcher.EventArrived += OnUsbInsertedOrRemoved;

            m_usbInsertWatcher.Start();
            m_usbRemoveWatcher.Start();
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (Exception)
        {
        }

        // Watcher setup errors are swallowed, so the initial scan still runs even without hot-plug
        // notifications.
        UpdateConnections();
    }

    public void Stop()
    {
        m_usbInsertWatcher?.Stop();
        m_usbRemoveWatcher?.Stop();
    }

    public void RemoveConnection(ConnectionInfo connectionInfo)
    {
        lock (m_lock)
        {
            // Only the map entry is dropped and no event is raised; if the port is still present,
            // the next scan adds it again.
            m_connections.Remove(connectionInfo.Endpoint);
        }
    }

    private async void OnUsbInsertedOrRemoved(object sender, EventArrivedEventArgs e)
    {
        try
        {
            var instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            string description = (string)instance.GetPropertyValue("Description");
            // Only composite devices whose VID and PID contain the IPA values trigger a scan. Any
            // exception, such as a missing description or VID, is swallowed and the event is
            // ignored.
            if (description.Contains("USB Composite Device"))
            {
                (string vid, string pid) = GetVidAndPid(instance);
                if (vid.Contains(IPA_VID) && pid.Contains(IPA_PID))
                {
                    // The rescan happens one second after the hub event rather than inside the WMI
                    // callback.
                    await Task.Delay(1000);
                    UpdateConnections();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void UpdateConnections()
    {
        lock (m_lock)
        {
            List<string> portNamesWithMatchingVidAndPid = GetPortNamesFromRegistry(IPA_VID, IPA_PID);
            // A port counts only if the system lists it and the registry ties it to a matching
            // device.
            List<string> currentPorts = SerialPort.GetPortNames()
                .Where(portName => portNamesWithMatchingVidAndPid.Contains(portName))
                .Distinct()
                .ToList();

            var removedPorts = new List<string>();

            foreach (string portName in currentPorts)
            {
                if (!m_connections.ContainsKey(portName))
                {
                    var connectionInfo = new ConnectionInfo(ConnectionType.Usb, portName, null, null,
                        new SerialClientTransport(new SerialPortStream(portName, 9600), false));
                    m_connections.Add(portName, connectionInfo);
                    // Handlers run inside the lock, so they must not call back into code that
                    // takes m_lock on another thread.
                    ConnectionAdded?.Invoke(connectionInfo);
                }
                else
                {
                    try
                    {
                        // Already tracked ports are probed by open and close. An IOException whose
                        // message contains "does not exist" marks the port removed. An access
                        // error, such as the port being held open, keeps it.
                        var port = new SerialPort(portName);
                        port.Open();
                        port.Close();
                    }
                    catch (IOException ex)
                    {
                        if (ex.Message.Contains("does not exist"))
                        {
                            removedPorts.Add(portName);
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }

            foreach (KeyValuePair<string, ConnectionInfo> connection in m_connections)
            {
                if (!currentPorts.Contains(connection.Key))
                {
                    // A port can land in removedPorts twice, once from the probe and once here.
                    // The ContainsKey check below raises ConnectionRemoved only once per port.
                    removedPorts.Add(connection.Key);
                }
            }

            foreach (string portName in removedPorts)
            {
                if (m_connections.ContainsKey(portName))
                {
                    ConnectionRemoved?.Invoke(m_connections[portName]);
                }
                m_connections.Remove(portName);
            }
        }
    }

    private (string, string) GetVidAndPid(ManagementBaseObject instance)
    {
        string vid = null;
        string pid = null;
        try
        {
            string deviceId = (string)instance.GetPropertyValue("DeviceID");

            int vidIndex = deviceId.IndexOf("VID_");
            if (vidIndex >= 0)
            {
                // The four characters after "VID_" are taken as the ID. A missing marker leaves
                // that value null, and any error returns whatever was found so far.
                vid = deviceId.Substring(vidIndex + 4, 4);
            }

            int pidIndex = deviceId.IndexOf("PID_");
            if (pidIndex >= 0)
            {
                pid = deviceId.Substring(pidIndex + 4, 4);
            }
        }
        catch (Exception)
        {
        }
        return (vid, pid);
    }

    private List<string> GetPortNamesFromRegistry(string vid, string pid)
    {
        var portNames = new List<string>();
        // The regex expects key names like VID_xxxx&PID_yyyy, with "." matching the separator,
        // compared case-insensitively.
        var pattern = new Regex("^VID_" + vid + ".PID_" + pid, RegexOptions.IgnoreCase);

        RegistryKey localMachine = Registry.LocalMachine;
        RegistryKey enumKey = localMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");

        foreach (string busName in enumKey.GetSubKeyNames())
        {
            RegistryKey busKey = enumKey.OpenSubKey(busName);
            foreach (string deviceName in busKey.GetSubKeyNames())
            {
                if (pattern.Match(deviceName).Success)
                {
                    RegistryKey deviceKey = busKey.OpenSubKey(deviceName);
                    foreach (string instanceName in deviceKey.GetSubKeyNames())
                    {
                        RegistryKey instanceKey = deviceKey.OpenSubKey(instanceName);
                        string friendlyName = (string)instanceKey.GetValue("FriendlyName");
                        if (!string.IsNullOrEmpty(friendlyName))
                        {
                            // The port name is the text between the first "(" and the last ")" of
                            // the friendly name, so "USB Serial Device (COM3)" gives "COM3"; names
                            // without both brackets are skipped.
                            int start = friendlyName.IndexOf("(") + 1;
                            int end = friendlyName.LastIndexOf(")");
                            if (start > 0 && end > start)
                            {
                                string portName = friendlyName.Substring(start, end - start);
                                if (!string.IsNullOrEmpty(portName)) portNames.Add(portName);
                            }
                        }
                    }
                }
            }
        }

        return portNames;
    }
}
