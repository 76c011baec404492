/*
 * Drives the AISG interface against a simulated bus modem instead of serial or USB hardware.
 * StartOn builds the library's internal controller by reflection, starts it on the modem and puts
 * it in the interface's private controller field. It must run after the interface is built with
 * USB and FTDI off and before any scan. Scan and connect events are awaited through
 * TaskCompletionSource objects with ten-second timeouts, and each test ends by closing the
 * interface.
 */
using System.Reflection;
using Gardezo.AisgLibrary;
using Gardezo.AisgLibrary.Aisg20;
using Aisg.Tests;
using AISGInterface = Mirotix.AISG.Library.AISGInterface;

namespace OlderAisg.Tests;

public class OlderInterfaceTests
{
    /// <summary>
    /// Open() makes a serial or USB modem itself; the test's bus modem goes to the controller the
    /// way Open hands its modem on.
    /// </summary>
    internal static void StartOn(AISGInterface iface, Gardezo.AisgModem.AISGModem modem)
    {
        // The controller type is looked up by name in the assembly that holds AISGLog, because it
        // is not public. The true flag makes a missing type fail right here.
        var type = typeof(AISGLog).Assembly.GetType("Gardezo.AisgLibrary.AISGController", true)!;
        // nonPublic: true allows a non-public parameterless constructor to be used.
        var controller = Activator.CreateInstance(type, nonPublic: true)!;
        type.GetMethod("Start", new[] { typeof(Gardezo.AisgModem.AISGModem) })!.Invoke(controller, new object[] { modem });
        // The private field is found by its name, so renaming it in the library breaks this helper
        // at run time, not at compile time.
        typeof(AISGInterface).GetField("m_aisgController", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(iface, controller);
    }

    [Fact]
    public async Task Scan_discovers_and_logs_the_ret_then_Connect_connects_it()
    {
        var device = new AisgDevice("GZ", "RET0009", AISGDeviceType.RemoteElecticalTiltUnit);
        var iface = new AISGInterface(initUSB: false, initFTDI: false);
        StartOn(iface, new BusModem(device));
        try
        {
            var logged = new List<string>();
            // Only Info events are kept, as "name: description". The list is locked because the
            // handler and the assertions may run on different threads.
            iface.ControllerLogEvent += (_, type, _, _, name, description, _) => { if (type == LogEventType.Info) lock (logged) logged.Add(name + ": " + description); };
            var discovered = new TaskCompletionSource<IBaseNode>();
            var scanRoundDone = new TaskCompletionSource();
            // Disconnected is hooked before the node is handed back, so the drop that follows
            // discovery is not missed.
            iface.NodeDiscovered += n =>
            {
                ((AISG20Node)n).Disconnected += (_, _) => scanRoundDone.TrySetResult();
                discovered.TrySetResult(n);
            };
            iface.StartScan();
            var node = await discovered.Task.WaitAsync(TimeSpan.FromSeconds(10));
            iface.StopScan(DateTime.Now);
            // Discovery connects the node once and drops it again before it is offered.
            await scanRoundDone.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.IsType<AISG20RET>(node);
            Assert.Equal("GZRET0009", node.UniqueIDString);
            Assert.Equal(node.Address, device.Address);
            // The scan gave the device a non-zero address, and the node reports the same one.
            Assert.NotEqual(0, device.Address);
            Assert.False(device.Connected);
            Assert.Null(iface.ConnectedNode);
            lock (logged) Assert.Contains(logged, l => l.StartsWith("Discovered Node: ") && l.Contains("ID: GZRET0009"));

            var connected = new TaskCompletionSource<IBaseNode>();
            iface.NodeConnected += n => connected.TrySetResult(n);
            // Connect finds the node by its unique ID string and returns true; an unknown ID
            // returns false.
            Assert.True(iface.Connect(node.UniqueIDString));
            Assert.Same(node, await connected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Same(node, iface.ConnectedNode);
            Assert.True(device.Connected);
            Assert.False(iface.Connect("GZNOSUCH"));
        }
        finally { iface.Close(); }
    }
}

public class OlderInterfaceScanTests
{
    [Fact]
    public void Close_during_a_scan_ends_it_so_a_scan_after_reopening_starts()
    {
        var iface = new AISGInterface(initUSB: false, initFTDI: false);
        OlderInterfaceTests.StartOn(iface, new BusModem());
        // Close is called mid-scan; Scanning must be false afterwards so the next StartScan really
        // starts a round.
        iface.StartScan();
        iface.Close();
        Assert.False(iface.Scanning);

        // A new controller on a new modem is installed before the second scan, as after reopening.
        OlderInterfaceTests.StartOn(iface, new BusModem());
        var started = 0;
        iface.AISGDeviceScanStarted += _ => started++;
        try
        {
            iface.StartScan();
            // The started event must fire exactly once for the new scan.
            Assert.Equal(1, started);
            Assert.True(iface.Scanning);
        }
        finally { iface.Close(); }
    }
}
