/*
 * Runs the AISG library against simulated bus devices. The ConnectedRet fixture puts one simulated
 * RET behind a BusModem and hands that modem's controller to an AISGInterface. It then takes the
 * interface through scan, address assignment and connect once, for all of AisgBusTests, whose
 * facts compare what the library reports with the simulated device's state. AisgNodeTests builds a
 * fresh device and controller for each test and connects a node object directly at a given
 * address, with no scan. Every wait is bounded at ten seconds, so a missing answer fails the test
 * instead of blocking it.
 */
using System.Reflection;
using Gardezo.AisgLibrary;
using Gardezo.AisgLibrary.Aisg20;

namespace Aisg.Tests;

/// <summary>
/// One RET on the bus: the interface scans, assigns an address, connects, then drives the RET.
/// </summary>
public sealed class ConnectedRet : IDisposable
{
    internal readonly AisgDevice Device = new("GZ", "RET0001", AISGDeviceType.RemoteElecticalTiltUnit);
    internal readonly BusModem Modem;
    public readonly AISGInterface Interface = new(initUSB: false, initFTDI: false);
    public readonly IBaseNode Discovered;
    public readonly IBaseNode Connected;

    public ConnectedRet()
    {
        Modem = new BusModem(Device);
        // Open() makes the serial or USB modem itself; the test's modem is handed to the
        // controller the way Open hands its modem on.
        var controller = new AISGController();
        controller.Start(Modem);
        // The interface is built with USB and FTDI off and is never opened, so the controller is
        // written into its private field by reflection; if that field is renamed, GetField returns
        // null and SetValue throws here.
        typeof(AISGInterface).GetField("m_aisgController", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Interface, controller);

        var discovered = new TaskCompletionSource<IBaseNode>();
        var scanRoundDone = new TaskCompletionSource();
        // The Disconnected handler is attached as soon as a node is found, so the end of the
        // scan's connect round can't be missed; the constructor waits for it after StopScan and
        // only then calls Connect.
        Interface.NodeDiscovered += n =>
        {
            ((AISG20Node)n).Disconnected += (_, _) => scanRoundDone.TrySetResult();
            // TrySetResult keeps a second discovery or disconnect from throwing on a source that
            // is already completed.
            discovered.TrySetResult(n);
        };
        Interface.StartScan();
        Discovered = discovered.Task.Wait(TimeSpan.FromSeconds(10)) ? discovered.Task.Result : throw new TimeoutException("no node discovered");
        Interface.StopScan(DateTime.Now);
        if (!scanRoundDone.Task.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("scan connect round");

        var connected = new TaskCompletionSource<IBaseNode>();
        Interface.NodeConnected += n => connected.TrySetResult(n);
        Assert.True(Interface.Connect(Discovered.UniqueIDString));
        Connected = connected.Task.Wait(TimeSpan.FromSeconds(10)) ? connected.Task.Result : throw new TimeoutException("no connect");
    }

    public void Dispose() => Interface.Close();
}

/// <summary>
/// As a class fixture, one ConnectedRet, and so one scan and one connection, is shared by all four
/// facts, which act on the same simulated device.
/// </summary>
public class AisgBusTests(ConnectedRet bus) : IClassFixture<ConnectedRet>
{
    [Fact]
    public void Scan_finds_the_ret_assigns_an_address_and_connects()
    {
        // The unique id is the vendor code followed by the serial, the bytes AisgDevice returns as
        // parameter 0x01 in its XID answers.
        Assert.Equal("GZRET0001", bus.Discovered.UniqueIDString);
        Assert.Equal(AISGDeviceType.RemoteElecticalTiltUnit, bus.Discovered.DeviceType);
        // The device takes an address only from an XID assignment frame, and 0 is its unassigned
        // value.
        Assert.Equal(bus.Discovered.Address, bus.Device.Address);
        Assert.NotEqual(0, bus.Device.Address);
        Assert.True(bus.Device.Connected);
        Assert.Same(bus.Discovered, bus.Interface.ConnectedNode);
    }

    [Fact]
    public void Ret_SetTilt_then_GetTilt()
    {
        var ret = Assert.IsAssignableFrom<IRETNode>(bus.Connected);
        // Tilt travels in tenths of a degree: 4.5 is stored as 45, and -2.5 as -25 (0xFFE7, sent
        // low byte first), which GetTilt must read back as signed.
        ret.SetTilt(4.5);
        Assert.Equal(45, bus.Device.Tilt);
        Assert.Equal(4.5, ret.GetTilt());
        // A negative tilt is read back signed.
        ret.SetTilt(-2.5);
        Assert.Equal(-25, bus.Device.Tilt);
        Assert.Equal(-2.5, ret.GetTilt());
    }

    [Fact]
    public void GetInfo_reads_the_device_strings()
    {
        // The device answers procedure 0x05 with four length-prefixed strings, "GZ", "RET-1",
        // "PN-7" and "2.1"; "PN-7" is not checked.
        var info = bus.Connected.GetInfo();
        Assert.Equal("GZ", info.ProductNumber);
        Assert.Equal("RET-1", info.SerialNumber);
        Assert.Equal("2.1", info.SoftwareVersion);
    }

    [Fact]
    public void Refused_procedure_throws_with_the_device_reason()
    {
        var ret = Assert.IsAssignableFrom<IRETNode>(bus.Connected);
        // AisgDevice has no case for this procedure and answers 0x0B, 0x19, which its own comment
        // marks as FAIL with an unknown-procedure reason.
        var ex = Assert.Throws<AISGException>(() => ret.GetDeviceData(AISGDeviceDataField.AntennaModelNumber));
        Assert.Contains("UNKNOWN_COMMAND", ex.Message);
    }
}

public class AisgNodeTests
{
    /// <summary>
    /// Each node test gets its own modem, device and controller, so address and link state start
    /// fresh; callers stop the controller in finally.
    /// </summary>
    private static (AISGController, BusModem) Bus(AisgDevice device)
    {
        var modem = new BusModem(device);
        var controller = new AISGController();
        controller.Start(modem);
        return (controller, modem);
    }

    [Fact]
    public void Tma_SetGain_then_GetGain()
    {
        var device = new AisgDevice("GZ", "TMA0002", AISGDeviceType.TowerMountedAmplifier);
        var (controller, _) = Bus(device);
        try
        {
            // There is no scan here. The TMA is given address 7 directly, and the device only
            // changes its address on an XID assignment frame carrying its unique id, so the later
            // check on device.Address shows that Connect sent one.
            var tma = new AISG20TMA(controller.Log, "GZ", "TMA0002", 7);
            var connected = new ManualResetEventSlim();
            tma.Connected += (_, _) => connected.Set();
            controller.AddCommunicationConsumer(tma);
            tma.Connect();
            Assert.True(connected.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(7, device.Address);

            // Procedure 0x72 stores the second body byte as Gain, so 12.5 arriving as 50 means
            // steps of 0.25; the first byte, antenna 1, is echoed in the reply.
            tma.SetGain(1, 12.5);
            Assert.Equal(50, device.Gain);
            Assert.Equal(12.5, tma.GetGain(1));
        }
        finally { controller.Stop(); }
    }

    [Fact]
    public void RetMa_GetDeviceData_reads_the_field_after_the_antenna_echo()
    {
        var device = new AisgDevice("GZ", "RTM0004", AISGDeviceType.MultiAntennaRemoteElecticalTiltUnit);
        var (controller, _) = Bus(device);
        try
        {
            var ret = new AISG20RET_MA(controller.Log, "GZ", "RTM0004", 4);
            var connected = new ManualResetEventSlim();
            ret.Connected += (_, _) => connected.Set();
            controller.AddCommunicationConsumer(ret);
            ret.Connect();
            Assert.True(connected.Wait(TimeSpan.FromSeconds(10)));

            // The device replies with the antenna number, result 0x00, then 0x38 0xFF. Only the
            // field's bytes are expected back; read low byte first they are 0xFF38, that is -200,
            // the -20.0 degrees noted in the device's comment.
            Assert.Equal(new byte[] { 0x38, 0xFF }, ret.GetDeviceData(2, AISGDeviceDataField.MinimumElectricalTilt));
            // The recorded message is id 0x84, a two-byte length of 2 with the low byte first,
            // then antenna 2 and the field byte 0x07.
            Assert.Equal(new byte[] { 0x84, 0x02, 0x00, 0x02, 0x07 }, device.Procedures[^1]);
        }
        finally { controller.Stop(); }
    }

    [Fact]
    public void Silent_device_gives_ConnectTimeout()
    {
        // A silent device answers no frame at all, so the node gets no reply to Connect and raises
        // ConnectTimeout instead of Connected.
        var device = new AisgDevice("GZ", "RET0003", AISGDeviceType.RemoteElecticalTiltUnit) { Silent = true };
        var (controller, _) = Bus(device);
        try
        {
            var ret = new AISG20RET(controller.Log, "GZ", "RET0003", 3);
            var timedOut = new ManualResetEventSlim();
            ret.ConnectTimeout += (_, _) => timedOut.Set();
            controller.AddCommunicationConsumer(ret);
            ret.Connect();
            Assert.True(timedOut.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(ret.IsConnected);
        }
        finally { controller.Stop(); }
    }
}
