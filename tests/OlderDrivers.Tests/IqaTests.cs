/*
 * Tests an IQA driver stack end to end. They cover opening with no device, request and reply
 * framing against a fake device, refusal of a connection string whose stream factory is not
 * registered, XML round trips of Tx and Rx calibration tables, and sweep planning. xUnit builds a
 * fresh instance for each test, so each test gets its own temporary folder, and Dispose deletes
 * that folder recursively afterwards.
 */
using Gardezo.Communication;
using Gardezo.Platform;
using Gardezo.Platform.Collections;
using Gardezo.Platform.Pim;
using Mirotix.IQACore;
using ProtoMan.IQA_4;
using Configuration = Gardezo.IqaCore.Configuration;
using ProtoManException = Gardezo.IqaCore.ProtoMan.Iqa.ProtoManException;

namespace OlderDrivers.Tests;

public sealed class IqaTests : IDisposable
{
    /// <summary>
    /// Created on construction, so files written by one test never meet those of another.
    /// </summary>
    private readonly string m_dir = Directory.CreateTempSubdirectory("olderdrivers").FullName;

    public void Dispose() => Directory.Delete(m_dir, true);

    [Fact]
    public void OpenWithNoDeviceRaisesTheCoresConnectError()
    {
        var iqa = new IQA(null, null, null, null, null);
        // Assert.Throws matches the exact type, so the core must raise a plain Exception here and
        // not a subclass.
        var e = Assert.Throws<Exception>(() => iqa.Open("Stream=ftusb;SerialNumber=IQA0001"));
        Assert.Contains("Failed to connect to Device", e.Message);
        Assert.False(iqa.IsOpen);
    }

    [Fact]
    public void ClientFramesRequestsAndRepliesOverAStreamPair()
    {
        using var device = new FakeIqa();
        // Registered before CreateClient, which resolves a stream factory from the connection
        // string; the test below shows an unregistered name being refused.
        ProtoManFactory.AddStreamFactory(new PDPStreamFactory("pdp"));
        Client client = ProtoManFactory.CreateClient(device.ConnectionString, null);

        var remote = client.Open();
        Assert.True(client.VersionInfo.IsCompatibleWith(remote));
        Info info = client.Poll();
        Assert.True(info.Ready);
        Assert.Equal(5000, info.Voltage5VA);
        Assert.Equal(50u, info.PollInterval);

        // Arms the fake device to answer with this error code, which the client surfaces as a
        // ProtoManException of the same type.
        device.Errors[25] = (byte)ProtoManException.ExceptionType.OperationTimedOut;
        var e = Assert.Throws<ProtoManException>(() => client.TxPoll(Tx.Tx2));
        Assert.Equal(ProtoManException.ExceptionType.OperationTimedOut, e.Type);
        client.Close();
    }

    [Fact]
    public void ConnectionStringNamingNoFactoryIsRefused()
    {
        // No factory is registered under "none", so client creation fails with
        // ConnectionException.
        Assert.Throws<Gardezo.Platform.ConnectionException>(() => ProtoManFactory.CreateClient("Stream=none;Host=127.0.0.1;Port=1", null));
    }

    [Fact]
    public void CalibrationWrittenAsXmlReadsBackItsTables()
    {
        var config = new Configuration();
        // A null file gives an empty calibration to fill; passing a path instead reads that file,
        // as done after Write below.
        var cal = new Calibration(null, config) { Offset_dB = 0.25 };
        var table = new XmlSerializableSortedList<double, Calibration.RawToDbmPoint[]>
        {
            { 900000, new[] { new Calibration.RawToDbmPoint(100, 30), new Calibration.RawToDbmPoint(200, 40) } },
        };
        // One frequency, 900000, holds two raw-to-dBm points under the "IM3" key.
        cal.Port[FrontPort.Port1].Tx[TransmitterID.Tx1].RawToDbmData["IM3"] = table;
        string file = Path.Combine(m_dir, "cal.xml");
        cal.Write(file, Calibration.LATEST_VERSION);

        var read = new Calibration(file, config);
        Assert.Equal(0.25, read.Offset_dB);
        // Raw 150 lies midway between raw 100 (30 dBm) and raw 200 (40 dBm), so interpolation
        // gives 35 dBm, compared to 6 decimals.
        Assert.Equal(35.0, read.Port[FrontPort.Port1].Tx[TransmitterID.Tx1].GetPower_dBm(900000, 150)!.Value, 6);
        // No table exists at 800000, and the lookup returns null instead of borrowing the 900000
        // table.
        Assert.Null(read.Port[FrontPort.Port1].Tx[TransmitterID.Tx1].GetPower_dBm(800000, 150));
    }

    [Fact]
    public void RxReadingBelowTheTableFollowsTheFixedSlopeFromTheFirstKeptPoint()
    {
        var config = new Configuration();
        var cal = new Calibration(null, config);
        // The first range with a significant slope (at least 2 raw per dB) starts at -70 dBm, index 2.
        cal.Port[FrontPort.Port1].Rx.Data[0]["model"] = new XmlSerializableSortedList<double, Calibration.Point[]>
        {
            { 1870000, new[] { new Calibration.Point(0, 100, -90), new Calibration.Point(0, 105, -80), new Calibration.Point(0, 110, -70), new Calibration.Point(0, 140, -60), new Calibration.Point(0, 300, -50) } },
        };
        string file = Path.Combine(m_dir, "rx.xml");
        cal.Write(file, Calibration.LATEST_VERSION);

        // The extrapolation is checked on data read back from XML, so the file format must keep
        // every point.
        var read = new Calibration(file, config);

        // FixedSlope 10: raw 55 lies 5.5 dB below the point at raw 110, -70 dBm.
        Assert.Equal(-75.5, read.Port[FrontPort.Port1].Rx.GetPower_dBm(1870000, 0, 55)!.Value, 6);
    }

    [Fact]
    public void SweeperPlansASweepForEachFixedToneThatGivesAValidProduct()
    {
        var iqa = new IQA(null, null, null, null, null);
        // IM3L measured with the same front port for Tx and Rx.
        var measurement = new Measurement(Product.ByName("IM3L"), FrontPort.Port1, FrontPort.Port1, RxSwitch.Unspecified);
        var txLow = new Gardezo.Platform.Range(925000, 960000);
        var rxLow = new Gardezo.Platform.Range(880000, 915000);

        List<PimSweep> sweeps = iqa.Sweeper.GetSweeps(measurement, 100, txLow, Gardezo.Platform.Range.Empty, rxLow, Gardezo.Platform.Range.Empty, 1000);

        // Each band edge serves once as the fixed tone while the other transmitter sweeps. Sorting
        // by fixed frequency makes the check independent of the order GetSweeps returns.
        Assert.Equal(new[] { (925000.0, TransmitterID.Tx2), (960000.0, TransmitterID.Tx1) },
            sweeps.Select(s => (s.TxFixed_kHz, s.TxSweepID)).OrderBy(p => p.Item1).ToArray());
        // Every planned sweep must stay inside the given Tx and Rx bands.
        Assert.All(sweeps, s => Assert.True(txLow.Contains(s.TxRange_kHz) && rxLow.Contains(s.RxRange_kHz)));
    }
}
