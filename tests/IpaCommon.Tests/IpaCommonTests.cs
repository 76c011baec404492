/*
 * Covers several IpaCommon parts: reading the embedded model configuration and state, and
 * calibration data through its JSON and XML serializers and its power interpolation. It also
 * covers transmitter offset rounding, a SerialLink pair joined by PipeEnd, UDP discovery by
 * Finder, and IPAManager's bookkeeping of connections reported by a factory. PipeEnd hands written
 * bytes straight to its peer and raises the peer's DataReceived on the writer's thread, so the
 * serial test needs no port. The IPAManager test subscribes to static events and removes its
 * handlers in finally.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Gardezo.IpaCommon;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.ProtoMan;
using Wellebex.IpaHub;

namespace IpaCommon.Tests;

public class ConfigurationTests
{
    [Fact]
    public void EmbeddedCoreAndState_ReadIntoAValidState()
    {
        // Index 1 picks the second core file listed for this model; the state file below uses the
        // same index.
        var core = IpaResources.CoreFiles["iPA-0703"][1];
        var configuration = new Configuration { Model = "iPA-0703" };
        configuration.Read(IpaResources.ResourceProvider, core);

        var tr = configuration.Transceivers[TransceiverId.Tr1];
        // Band limits are in kHz, here 698000 to 716000 for band "700".
        Assert.Equal((698000.0, 716000.0), (tr.Rx.Bands["700"].FrequencyBand_kHz.Start, tr.Rx.Bands["700"].FrequencyBand_kHz.End));
        Assert.Equal(ProductSide.Low, tr.Rx.Bands["700"].IMSide);
        Assert.Equal(46, tr.Tx[TransmitterID.Tx2].PowerRange_dBm.End);
        Assert.Equal(new[] { 3, 5 }, tr.Rx.Products);
        Assert.Equal(1, configuration.BandPortPairs["700"].PortConfigurationId);

        var state = new IpaState(configuration, new PropertyBag(IpaResources.ResourceProvider, IpaResources.StateFiles["iPA-0703"][1]));
        // Validate returns the problems it finds, so an empty result means the stored state fits
        // the configuration.
        Assert.Empty(state.Validate());
        // Product 3 of Tx2 in band 700 resolves to 746000 kHz.
        Assert.Equal(746000, state.Tx[TransmitterID.Tx2].GetFrequency_kHz(3, "700"));

        // A frequency outside every band of the transmitter is reported.
        state.Tx[TransmitterID.Tx1].SetFrequency(5, "700", 800000);
        // The error message must name the rejected frequency.
        Assert.Contains(state.Validate(), e => e.Message.Contains("800000"));
    }
}

public class CalibrationTests
{
    [Fact]
    public void CalJson_Version4_RoundTrips()
    {
        // Version is not set here; the serializer writes version 4, which the assertion reads
        // back.
        var cal = new CalData { Signature = "sig", CalDate = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc) };
        var tx = new CalData.Transmitter { FrequencyOffset_ppm = 1.5 };
        var txCal = new CalData.TxCalData();
        txCal.AddCalPoint(TxPowerLevel.High, 728000, new CalData.CalPoint(1, 2, 43));
        // CalStrings builds the dictionary keys, "Port1,Port1" for this port pair and "Tr1,Tx1"
        // for the transmitter, which the lookups below rely on.
        tx.TxCal[CalStrings.TxCal(FrontPort.Port1, FrontPort.Port1)] = txCal;
        cal.Tx[CalStrings.TxName(TransceiverId.Tr1, TransmitterID.Tx1)] = tx;
        var rx = new CalData.Receiver();
        var rxCal = new CalData.RxCalData();
        // Offsets are keyed by a frequency range, and the range's Start and End must survive the
        // round trip.
        rxCal.CalibrationFreqOffset_Hz[new Gardezo.Platform.Range(698000, 716000)] = 12.5;
        rx.RxCal["Port1"] = rxCal;
        cal.Rx[CalStrings.RxName(TransceiverId.Tr1)] = rx;

        var back = CalJsonSerializer.Deserialize(CalJsonSerializer.Serialize(cal));

        Assert.Equal((4, "sig", cal.CalDate), (back.Version, back.Signature, back.CalDate));
        Assert.Equal(1.5, back.Tx["Tr1,Tx1"].FrequencyOffset_ppm);
        Assert.Equal(43, back.Tx["Tr1,Tx1"].TxCal["Port1,Port1"].Data[TxPowerLevel.High][728000].Single().Power_dBm);
        var offset = back.Rx["Tr1,Rx"].RxCal["Port1"].CalibrationFreqOffset_Hz.Single();
        Assert.Equal((698000.0, 716000.0, 12.5), (offset.Key.Start, offset.Key.End, offset.Value));
    }

    [Fact]
    public void Cal_WithOneFrequency_AnswersAtOtherFrequencies()
    {
        var cal = new CalData();
        var rx = new CalData.Receiver();
        var rxCal = new CalData.RxCalData();
        // All points sit at one frequency, and the query below at 740000 has no data of its own,
        // so it must still use these.
        rxCal.Data[728000] = new List<CalData.CalPoint> { new(0, 100, -60), new(0, 200, -40) };
        rx.RxCal["Port1"] = rxCal;
        cal.Rx[CalStrings.RxName(TransceiverId.Tr1)] = rx;

        // 150 lies halfway between 100 and 200, so the power lies halfway between -60 and -40: -60
        // + (150 - 100) / 100 × 20 = -50.
        Assert.Equal(-50, cal.GetCalibratedRxPower_dBm("Tr1,Rx", "Port1", 740000, 150));
    }

    [Fact]
    public void CalXml_Version1_ReadsUnderTheGivenPath_AndRejectsOtherVersions()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = new FileInfo(Path.Combine(dir, "cal.xml"));
        File.WriteAllText(file.FullName, """
            <Calibration>
              <Version>1</Version>
              <Signature>abc</Signature>
              <Transmitter2><CalDate>2024-03-01T00:00:00Z</CalDate><FrequencyOffset_ppm>-0.5</FrequencyOffset_ppm></Transmitter2>
              <Receiver><CalDate>2024-04-01T00:00:00Z</CalDate><FreqAdjustment_Hz>7.5</FreqAdjustment_Hz></Receiver>
              <MonitorPortGain_dB>20</MonitorPortGain_dB>
            </Calibration>
            """);

        // The file names no transceiver or port, so both come from the arguments: Transmitter2
        // lands under "Tr2,Tx2" and the receiver values under port "Port2".
        var cal = CalXmlSerializer.Deserialize(file, TransceiverId.Tr2, FrontPort.Port2);

        Assert.Equal("abc", cal.Signature);
        // CalDate comes from the Receiver element, not from Transmitter2.
        Assert.Equal(new DateTime(2024, 4, 1, 0, 0, 0, DateTimeKind.Utc), cal.CalDate);
        Assert.Equal(-0.5, cal.Tx["Tr2,Tx2"].FrequencyOffset_ppm);
        // Transmitter1 is absent from the file yet still gets an entry, with offset 0.
        Assert.Equal(0, cal.Tx["Tr2,Tx1"].FrequencyOffset_ppm);
        Assert.Equal((7.5, 20.0), (cal.Rx["Tr2,Rx"].FreqAdjustment_Hz["Port2"], cal.Rx["Tr2,Rx"].MonitorPortGain_dB["Port2"]));

        File.WriteAllText(file.FullName, "<Calibration><Version>2</Version></Calibration>");
        // Version 2 is rejected; Assert.Throws demands exactly the Exception type, not a subclass.
        Assert.Throws<Exception>(() => CalXmlSerializer.Deserialize(file, TransceiverId.Tr1, FrontPort.Port1));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void OffsetCalculator_KeepsRemaindersWithinHalfAStep()
    {
        // 728000.05 is 0.05 above a multiple of 100 and 746000 lies on one, so the offsets are
        // just those remainders.
        Assert.Equal((0.05, 0.0), OffsetCalculator.GetTxOffsets(728000.05, 746000, 100, 0, 0), new TupleComparer());
        // Remainders of +40 and -40 are 80 apart: the first moves a whole step toward its error.
        Assert.Equal((-60.0, -40.0), OffsetCalculator.GetTxOffsets(728040, 746960, 100, 0, 0), new TupleComparer());
    }

    private class TupleComparer : IEqualityComparer<(double, double)>
    {
        /// <summary>
        /// The 1e-6 tolerance absorbs floating-point rounding in the computed offsets.
        /// </summary>
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 1e-6 && Math.Abs(a.Item2 - b.Item2) < 1e-6;
        /// <summary>
        /// A constant hash sends every comparison to Equals, which an equality with tolerance
        /// needs.
        /// </summary>
        public int GetHashCode((double, double) obj) => 0;
    }
}

/// <summary>One end of an in-memory serial line.</summary>
public class PipeEnd : ISerialStream
{
    private readonly ConcurrentQueue<byte> m_in = new();
    public PipeEnd Peer;
    public event EventHandler DataReceived;
    public void Open() { }
    public void Close() { }

    /// <summary>
    /// Takes up to count queued bytes and returns how many it got, 0 when nothing is waiting.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        int n = 0;
        while (n < count && m_in.TryDequeue(out var b))
            buffer[offset + n++] = b;
        return n;
    }

    /// <summary>
    /// Bytes enter the peer's queue before the peer's DataReceived fires, so a handler that reads
    /// during the event finds them; Peer must be set before the first write.
    /// </summary>
    public void Write(byte[] buffer, int offset, int count)
    {
        for (int i = 0; i < count; i++)
            Peer.m_in.Enqueue(buffer[offset + i]);
        Peer.DataReceived?.Invoke(Peer, EventArgs.Empty);
    }
}

public class LinkAndDiscoveryTests
{
    [Fact]
    public async Task SerialLink_HandshakesAndDeliversFramesInOrder()
    {
        var a = new PipeEnd();
        var b = new PipeEnd { Peer = a };
        // Each end now writes into the other's queue, forming a two-way line.
        a.Peer = b;
        var client = new SerialLink(a, false);
        var hub = new SerialLink(b, false);
        var received = new BlockingCollection<byte[]>();
        hub.MessageReceived += m => received.Add(m);

        // Accept runs in the background while the client opens, since both sides take part in the
        // handshake.
        var accept = Task.Run(hub.Accept);
        // A SYN that comes before the hub listens is refused: open again, as a caller would.
        for (int i = 0; i < 3 && !client.IsOpen(); i++)
            client.Open();
        await accept.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(client.IsOpen() && hub.IsOpen());

        // Payloads holding the frame's synch and escape bytes, and one over a single read buffer.
        var messages = new[] { new byte[] { 0x7E, 0x7D, 0x20, 1 }, Encoding.UTF8.GetBytes("[1,\"id\",\"GetSerialNumber\"]"), Enumerable.Range(0, 1500).Select(i => (byte)i).ToArray() };
        foreach (var m in messages)
            client.SendMessage(m);
        foreach (var m in messages)
        {
            // TryTake with a 5 s limit checks both arrival and order, one message at a time.
            Assert.True(received.TryTake(out var got, 5000));
            Assert.Equal(m, got);
        }

        var closed = new TaskCompletionSource<bool>();
        // Closing the client must make the hub raise Closed; the error flag it carries is not
        // checked.
        hub.Closed += (message, error) => closed.TrySetResult(error);
        client.Close();
        Assert.False(client.IsOpen());
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void Finder_AnswersQueriesAndReportsAnnouncements()
    {
        // The finder gets its serial number, the fields it announces and the address to use; the
        // test reaches its responder on UDP port 13579.
        var finder = new Finder("SN7", new Dictionary<string, string> { ["Model"] = "iPA-0703" }, IPAddress.Loopback);
        var found = new BlockingCollection<(IPAddress, Dictionary<string, string>)>();
        finder.Found += (address, fields) => found.Add((address, fields));
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The 200 ms receive timeout keeps each attempt short: a missing answer raises
        // SocketException and the loop sends the query again.
        udp.Client.ReceiveTimeout = 200;
        var finderEndPoint = new IPEndPoint(IPAddress.Loopback, 13579);

        // The responder binds in the background: ask until it answers.
        var answers = new List<string>();
        // At most 25 attempts of 200 ms give the responder about 5 s to start.
        for (int i = 0; i < 25 && answers.Count < 2; i++)
        {
            // "Q;*" is answered twice, once with the serial number alone and once with the fields
            // added.
            udp.Send(Encoding.UTF8.GetBytes("Q;*"), finderEndPoint);
            try
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (answers.Count < 2)
                    answers.Add(Encoding.UTF8.GetString(udp.Receive(ref from)));
            }
            catch (SocketException) { }
        }
        Assert.Equal(new[] { "A;SN7", "A;SN7;Model=iPA-0703" }, answers);

        // A query for another serial number gets no answer. It goes from a socket of its own, which
        // late answers to the repeated queries above cannot reach.
        using var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        other.Client.ReceiveTimeout = 200;
        other.Send(Encoding.UTF8.GetBytes("Q;SN8"), finderEndPoint);
        var any = new IPEndPoint(IPAddress.Any, 0);
        // No reply within 200 ms surfaces as SocketException.
        Assert.Throws<SocketException>(() => other.Receive(ref any));

        // The field value is percent-decoded to "iPA-1", the "bad" entry without '=' is dropped,
        // and the serial number is added under SerialNumber.
        udp.Send(Encoding.UTF8.GetBytes("A;SN9;Model=iPA%2D1;bad"), finderEndPoint);
        Assert.True(found.TryTake(out var announcement, 5000));
        // The announcement is reported with the sender's address.
        Assert.Equal(IPAddress.Loopback, announcement.Item1);
        Assert.Equal(new Dictionary<string, string> { ["SerialNumber"] = "SN9", ["Model"] = "iPA-1" }, announcement.Item2);
    }

    /// <summary>
    /// A factory the test drives by hand: Add and Remove raise its events, and Forgotten records
    /// each connection IPAManager asks it to drop.
    /// </summary>
    private class Factory : IConnectionFactory
    {
        public event ConnectionEventHandler ConnectionAdded;
        public event ConnectionEventHandler ConnectionRemoved;
        public List<ConnectionInfo> Forgotten = new();
        public void Start() { }
        public void Stop() { }
        public void RemoveConnection(ConnectionInfo connectionInfo) => Forgotten.Add(connectionInfo);
        public void Add(ConnectionInfo c) => ConnectionAdded?.Invoke(c);
        public void Remove(ConnectionInfo c) => ConnectionRemoved?.Invoke(c);
    }

    [Fact]
    public void IPAManager_AddsOncePerEndpoint_ReplacesMovedDevices_AndRemoves()
    {
        // Every connection has serial number SN1, so the same device can show up at different
        // endpoints.
        ConnectionInfo Info(string endpoint) => new ConnectionInfo(ConnectionType.Network, endpoint, "SN1", "iPA-0703",
            new WebSocketClientTransport { Host = endpoint, Port = 8081 });
        var factory = new Factory();
        var events = new List<string>();
        ConnectionEventHandler added = c => events.Add("+" + c.Endpoint), removed = c => events.Add("-" + c.Endpoint);
        IPAManager.ConnectionAdded += added;
        IPAManager.ConnectionRemoved += removed;
        IPAManager.AddConnectionFactory(factory);
        try
        {
            var moved = Info("hostB");
            factory.Add(Info("hostA"));
            // A second report from the same endpoint adds nothing.
            factory.Add(Info("hostA"));
            // The same serial number at hostB counts as a moved device: hostA is removed and
            // forgotten in the factory before hostB is added.
            factory.Add(moved);
            factory.Remove(moved);
            Assert.Equal(new[] { "+hostA", "-hostA", "+hostB", "-hostB" }, events);
            Assert.Equal(new[] { "hostA" }, factory.Forgotten.Select(c => c.Endpoint));
        }
        finally
        {
            // IPAManager's events are static, so the handlers are removed to keep them out of
            // other tests.
            IPAManager.ConnectionAdded -= added;
            IPAManager.ConnectionRemoved -= removed;
        }
    }
}
