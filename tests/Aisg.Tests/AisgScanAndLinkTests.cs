/*
 * Tests scan state and AISG 1.1 link set-up against a BusModem, with no USB or FTDI device opened.
 * StartOn starts a fresh AISGController on a modem and writes it into the interface's private
 * controller field. The first test calls StartOn again after Close so that the interface can scan
 * again. The last test skips the interface, drives an AISGController and AISG11Node directly, and
 * counts the address assignment frames the modem has recorded.
 */
using System.Reflection;
using Gardezo.AisgLibrary;
using Gardezo.AisgLibrary.Aisg11;

namespace Aisg.Tests;

/// <summary>
/// Scans across Close and side by side, and an AISG 1.1 address assignment that no device answers.
/// </summary>
public class AisgScanAndLinkTests
{
    /// <summary>Hands the test's modem to a new controller, the way Open hands its modem on.</summary>
    private static void StartOn(AISGInterface iface, BusModem modem)
    {
        var controller = new AISGController();
        controller.Start(modem);
        // The interface keeps its controller in a private field, so it is set by reflection; a
        // second call replaces the controller that Close stopped.
        typeof(AISGInterface).GetField("m_aisgController", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(iface, controller);
    }

    [Fact]
    public void Close_during_a_scan_ends_it_so_a_scan_after_reopening_starts()
    {
        var iface = new AISGInterface(initUSB: false, initFTDI: false);
        StartOn(iface, new BusModem());
        iface.StartScan();
        iface.Close();
        // Close must clear Scanning, or the StartScan after reopening would find a scan still
        // marked as running.
        Assert.False(iface.Scanning);

        StartOn(iface, new BusModem());
        var started = 0;
        // The handler is added only after reopening, so only the second StartScan is counted; the
        // assert right after it expects the event to be raised before StartScan returns.
        iface.AISGDeviceScanStarted += _ => started++;
        try
        {
            iface.StartScan();
            Assert.Equal(1, started);
            Assert.True(iface.Scanning);
        }
        finally { iface.Close(); }
    }

    [Fact]
    public void A_finished_aisg11_scan_leaves_the_aisg20_scan_running()
    {
        // With ResetBeforeScan the 2.0 scanner waits 2 s after its reset, so on an empty bus the
        // 1.1 scan finishes first.
        var iface = new AISGInterface(initUSB: false, initFTDI: false) { ResetBeforeScan = true };
        StartOn(iface, new BusModem());
        var completed = new SemaphoreSlim(0);
        iface.AISGDeviceScanComplete += _ => completed.Release();
        try
        {
            iface.StartScan(aisg11: true);
            iface.StartScan();
            Assert.True(completed.Wait(TimeSpan.FromSeconds(10)));
            // The pause gives the 2.0 scan time to raise a wrongly early second completion before
            // the two checks below.
            Thread.Sleep(200);
            Assert.True(iface.Scanning);
            Assert.Equal(0, completed.CurrentCount);

            Assert.True(completed.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(iface.Scanning);
        }
        finally { iface.Close(); }
    }

    [Fact]
    public void Unanswered_aisg11_address_assignment_times_out_and_Connect_assigns_again()
    {
        var modem = new BusModem();
        var controller = new AISGController();
        controller.Start(modem);
        int Assignments()
        {
            lock (modem.SentFrames)
                return modem.SentFrames.Count(f => f[0] == 0xFF && (f[1] & 0xEF) == 0xAF && f.AsSpan(2).IndexOf(new byte[] { 0x02, 0x01, 4 }) >= 0);
        }
        try
        {
            var node = new AISG11Node(controller.Log, "GZ", "TMA0004", 4);
            controller.AddCommunicationConsumer(node);
            node.Connect();
            // Disconnect is refused while the assignment is in progress.
            var deadline = DateTime.Now.AddSeconds(10);
            while (true)
            {
                try { node.Disconnect(); break; }
                catch (InvalidOperationException) when (DateTime.Now < deadline) { Thread.Sleep(50); }
            }
            // Exactly one assignment went out before the node gave up waiting.
            Assert.Equal(1, Assignments());

            node.Connect();
            Assert.True(SpinWait.SpinUntil(() => Assignments() == 2, TimeSpan.FromSeconds(10)));
        }
        finally { controller.Stop(); }
    }
}
