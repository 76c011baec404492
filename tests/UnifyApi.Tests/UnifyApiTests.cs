/*
 * Drives a UnifyApi Server end to end over TCP. TestServer overrides the abstract calls, answering
 * a few and throwing for the rest, and TestClient writes and reads length-prefixed JSON frames.
 * Each frame is an array whose first element is its type: welcome 0, call 1, result 2, call error
 * 3, event subscribe 4, event 6, stream completed 7, stream data 9 and stream subscribe 10. Every
 * test starts with the welcome already read, so the next frame answers its own request.
 */
using System.Net.Sockets;
using System.Text;
using Gardezo.UnifyApi;
using Newtonsoft.Json.Linq;

namespace UnifyApi.Tests;

/// <summary>A Server subclass as a host writes one: a few calls do work, the others are not used here.</summary>
public class TestServer : Server
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port; the tests read the chosen one from
    /// BoundPort after Start.
    /// </summary>
    public readonly TcpServerTransport Transport = new TcpServerTransport(0);
    /// <summary>
    /// Starts empty and is replaced by SetReportLogo, so the blob test can compare what arrived and
    /// serve it back.
    /// </summary>
    public byte[] Logo = new byte[0];

    /// <summary>
    /// SoftwareVersion is sent as the last element of the welcome frame.
    /// </summary>
    public TestServer() { SoftwareVersion = "9.9"; Configure(Transport); }

    protected override void OnConnected(string connectionId) { }
    protected override void OnDisconnected(string connectionId, Exception error) { }
    /// <summary>
    /// Echoes the serial number back with port 2, the pair the call test reads from the result.
    /// </summary>
    public override Device GetDevice(string connectionId, string serialNumber) =>
        new Device { SerialNumber = serialNumber, InstrumentModel = "iPA", Port = 2 };
    /// <summary>
    /// Raises DeviceAdded with the host as serial number; only clients that subscribed to that
    /// event receive it as an event frame.
    /// </summary>
    public override void AddNetworkDevice(string connectionId, string host) =>
        OnDeviceAdded(new Device { SerialNumber = host, ConnectionType = ConnectionType.WiFi });
    /// <summary>
    /// The exception's type name and message reach the client in a call error frame.
    /// </summary>
    public override IList<string> GetAllTags(string connectionId) => throw new InvalidOperationException("no tags");
    /// <summary>
    /// Wraps the current logo bytes in a stream source. The client receives stream headers as the
    /// result and then pulls the bytes.
    /// </summary>
    public override IStreamSource<byte[]> GetReportLogo(string connectionId) =>
        Blob.UploadFromStream(new MemoryStream(Logo), null, null);
    /// <summary>
    /// Returns only after DownloadToStream has copied the client's upload. That is why the call
    /// result in the blob test follows the completion frame.
    /// </summary>
    public override void SetReportLogo(string connectionId, IStreamSource<byte[]> logo)
    {
        var ms = new MemoryStream();
        Blob.DownloadToStream(logo, ms);
        Logo = ms.ToArray();
    }
        /// <summary>
        /// None of the tests below invokes any of these calls; each throws NotSupportedException.
        /// </summary>
        public override void StartScan(string connectionId) => throw new NotSupportedException();
        public override void StopScan(string connectionId) => throw new NotSupportedException();
        public override void ClearDeviceList(string connectionId) => throw new NotSupportedException();
        public override IList<Device> GetDevices(string connectionId) => throw new NotSupportedException();
        public override Instrument GetInstrument(string connectionId, string model) => throw new NotSupportedException();
        public override void ConnectDevice(string connectionId, string serialNumber) => throw new NotSupportedException();
        public override void DisconnectDevice(string connectionId, string serialNumber) => throw new NotSupportedException();
        public override void ResetDeviceState(string connectionId, string serialNumber) => throw new NotSupportedException();
        public override void IdentifyDevice(string connectionId, string serialNumber) => throw new NotSupportedException();
        public override void SetDeviceLocked(string connectionId, string serialNumber, bool locked) => throw new NotSupportedException();
        public override void SetDeviceSoundOn(string connectionId, string serialNumber, bool soundOn) => throw new NotSupportedException();
        public override void SetDevicePort(string connectionId, string serialNumber, int port) => throw new NotSupportedException();
        public override IList<LimitConfigurationResult> GetLimits(string connectionId) => throw new NotSupportedException();
        public override void RemoveLimit(string connectionId, string limitId) => throw new NotSupportedException();
        public override LimitConfigurationResult ConfigureLimit(string connectionId, Limit limit, ConfigurationMode configurationMode) => throw new NotSupportedException();
        public override void ClearAllTags(string connectionId) => throw new NotSupportedException();
        public override void SetSelectedTest(string connectionId, string testId) => throw new NotSupportedException();
        public override string GetSelectedTest(string connectionId) => throw new NotSupportedException();
        public override void SetSelectedTrace(string connectionId, string traceId) => throw new NotSupportedException();
        public override string GetSelectedTrace(string connectionId) => throw new NotSupportedException();
        public override void StartMeasurement(string connectionId, bool testReturnLoss) => throw new NotSupportedException();
        public override void StopMeasurement(string connectionId) => throw new NotSupportedException();
        public override IList<TestConfigurationResult> GetTests(string connectionId) => throw new NotSupportedException();
        public override void RemoveTest(string connectionId, string testId) => throw new NotSupportedException();
        public override TestConfigurationResult ConfigureTest(string connectionId, Test test, ConfigurationMode configurationMode) => throw new NotSupportedException();
        public override IList<string> GetStates(string connectionId) => throw new NotSupportedException();
        public override void LoadState(string connectionId, string name) => throw new NotSupportedException();
        public override string NewState(string connectionId, string name) => throw new NotSupportedException();
        public override void DeleteState(string connectionId, string name) => throw new NotSupportedException();
        public override void RenameState(string connectionId, string oldName, string newName) => throw new NotSupportedException();
        public override SettingsConfigurationResult SetSettings(string connectionId, Settings settings) => throw new NotSupportedException();
        public override Settings GetSettings(string connectionId) => throw new NotSupportedException();
        public override void ClearReportLogo(string connectionId) => throw new NotSupportedException();
        public override IList<Calibration> GetCalibrations(string connectionId, IList<string> deviceSerialNumbers) => throw new NotSupportedException();
        public override void SetSelectedCalibration(string connectionId, string calibrationId) => throw new NotSupportedException();
        public override string GetSelectedCalibration(string connectionId) => throw new NotSupportedException();
        public override void StartCalibrationSweep(string connectionId, string sweepName) => throw new NotSupportedException();
        public override void ApplyCalibration(string connectionId) => throw new NotSupportedException();
        public override void ClearCalibration(string connectionId) => throw new NotSupportedException();
        public override void CancelCalibration(string connectionId) => throw new NotSupportedException();
        public override void StoreCalibration(string connectionId, string name) => throw new NotSupportedException();
        public override void LoadCalibration(string connectionId, string name) => throw new NotSupportedException();
        public override IList<string> GetOSLCalibrationKits(string connectionId) => throw new NotSupportedException();
        public override void SelectOSLCalibrationKit(string connectionId, string calKit) => throw new NotSupportedException();
        public override void NewReport(string connectionId) => throw new NotSupportedException();
        public override ReportConfiguration ConfigureReport(string connectionId, ReportConfiguration reportConfiguration) => throw new NotSupportedException();
        public override void RecordTrace(string connectionId, string traceId, string comment) => throw new NotSupportedException();
        public override void RecordImage(string connectionId, IStreamSource<byte[]> image, string comment, IList<string> tags) => throw new NotSupportedException();
        public override void OpenReport(string connectionId, IStreamSource<byte[]> report) => throw new NotSupportedException();
        public override void MergeReport(string connectionId, IStreamSource<byte[]> report) => throw new NotSupportedException();
        public override IStreamSource<byte[]> SaveReport(string connectionId) => throw new NotSupportedException();
        public override IStreamSource<byte[]> PrintReport(string connectionId) => throw new NotSupportedException();
        public override IStreamSource<byte[]> PrintTrace(string connectionId, string traceId, int width, int height) => throw new NotSupportedException();
}

/// <summary>A client speaking the transport's framing: 4-byte little-endian length + JSON array.</summary>
public sealed class TestClient : IDisposable
{
    private readonly TcpClient m_tcp = new TcpClient();
    private readonly NetworkStream m_stream;

    /// <summary>
    /// Connects to the loopback address. The 5 s read timeout turns a frame that never comes into
    /// an IOException instead of a hung test.
    /// </summary>
    public TestClient(int port)
    {
        m_tcp.Connect("127.0.0.1", port);
        m_stream = m_tcp.GetStream();
        m_stream.ReadTimeout = 5000;
    }

    /// <summary>
    /// Wraps the arguments in one JSON array, so Send(1, "c1", "GetDevice", "SN42") becomes
    /// [1,"c1","GetDevice","SN42"]. The prefix counts UTF-8 bytes, not characters, and BitConverter
    /// writes it in the machine's byte order.
    /// </summary>
    public void Send(params object[] message)
    {
        var data = Encoding.UTF8.GetBytes(new JArray(message).ToString());
        m_stream.Write(BitConverter.GetBytes(data.Length));
        m_stream.Write(data);
    }

    /// <summary>Next non-empty frame (the session sends empty frames as keep-alives).</summary>
    public JArray Receive()
    {
        // Zero-length frames are skipped, so a keep-alive arriving between a request and its reply
        // is never returned.
        while (true)
        {
            var length = BitConverter.ToInt32(ReadExactly(4));
            if (length > 0)
                return JArray.Parse(Encoding.UTF8.GetString(ReadExactly(length)));
        }
    }

    /// <summary>
    /// Stream.ReadExactly blocks until the whole count has arrived, over as many reads as it takes,
    /// and throws at end of stream.
    /// </summary>
    private byte[] ReadExactly(int count)
    {
        var buffer = new byte[count];
        m_stream.ReadExactly(buffer);
        return buffer;
    }

    public void Dispose() => m_tcp.Dispose();
}

/// <summary>
/// xUnit builds a new instance per test, so each test gets a fresh server on its own port and a
/// client that has already read its welcome.
/// </summary>
public class ServerTests : IDisposable
{
    private readonly TestServer m_server = new TestServer();
    private readonly TestClient m_client;
    private readonly JArray m_welcome;

    public ServerTests()
    {
        m_server.Start();
        m_client = new TestClient(m_server.Transport.BoundPort);
        m_welcome = m_client.Receive();
    }

    public void Dispose()
    {
        m_client.Dispose();
        m_server.Stop();
    }

    [Fact]
    public void Welcome_CarriesSessionAndProtocol()
    {
        // The session id is checked only for its length of 16 characters. It is followed by the
        // protocol name, its version and the server's SoftwareVersion.
        Assert.Equal(0, (int)m_welcome[0]);
        Assert.Equal(16, ((string)m_welcome[1]).Length);
        Assert.Equal(new[] { "UnifyApi", "3.1.0", "9.9" }, m_welcome.Skip(2).Select(t => (string)t));
    }

    [Fact]
    public void ThrowingConnectHandler_DoesNotStopAccepting()
    {
        int connects = 0;
        // Only the first connection's handler throws. The counter is incremented with Interlocked
        // because Connected can be raised from more than one thread.
        m_server.Transport.Connected += (_, _) => { if (Interlocked.Increment(ref connects) == 1) throw new InvalidOperationException("handler failed"); };
        // Held open but never read. The second client receiving a welcome shows that the failed
        // handler did not stop the server from accepting.
        using var failed = new TestClient(m_server.Transport.BoundPort);
        using var next = new TestClient(m_server.Transport.BoundPort);
        Assert.Equal(0, (int)next.Receive()[0]);
    }

    [Fact]
    public void Call_ReturnsResultForItsCallId()
    {
        // A call frame is [1, call id, method name, arguments...], and the reply echoes the call
        // id in the result frame [2, id, result].
        m_client.Send(1, "c1", "GetDevice", "SN42");
        var reply = m_client.Receive();
        Assert.Equal(2, (int)reply[0]);
        Assert.Equal("c1", (string)reply[1]);
        var device = reply[2].ToObject<Device>();
        Assert.Equal(("SN42", 2), (device.SerialNumber, device.Port));
    }

    [Fact]
    public void FailingOrUnknownCall_ReturnsCallError()
    {
        m_client.Send(1, "c2", "GetAllTags");
        var reply = m_client.Receive();
        // Json.NET holds integers as long, so the frame type is compared as 3L; the third element
        // is the exception's full type name.
        Assert.Equal(new object[] { 3L, "c2", "System.InvalidOperationException", "no tags" },
            reply.Take(4).Select(t => ((JValue)t).Value));

        m_client.Send(1, "c3", "NoSuchCall");
        reply = m_client.Receive();
        // An unknown method name also yields an error frame, and its message names the method.
        Assert.Equal(3, (int)reply[0]);
        Assert.Contains("NoSuchCall", (string)reply[3]);
    }

    [Fact]
    public void Event_ReachesSubscriberOnly()
    {
        // This device is added before any subscription, so only its result frame arrives and no
        // event frame.
        m_client.Send(1, "c4", "AddNetworkDevice", "before");
        Assert.Equal(2, (int)m_client.Receive()[0]);

        // Subscribing sends no reply of its own. The next two frames are the result of c5 and the
        // DeviceAdded event, in whichever order the server writes them.
        m_client.Send(4, "DeviceAdded");
        m_client.Send(1, "c5", "AddNetworkDevice", "after");
        var frames = new[] { m_client.Receive(), m_client.Receive() };
        var ev = frames.Single(f => (int)f[0] == 6);
        Assert.Equal("DeviceAdded", (string)ev[1]);
        Assert.Equal("after", (string)ev[2]["SerialNumber"]);
        // Enums in the event payload are serialised by name.
        Assert.Equal("WiFi", (string)ev[2]["ConnectionType"]);
    }

    [Fact]
    public void Blob_UploadThenDownload_RoundTrips()
    {
        // 300000 bytes of i × 7 truncated to a byte, a pattern that repeats every 256 bytes.
        var logo = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();

        // Upload: the server subscribes to the client's stream and the call ends once it completed.
        m_client.Send(1, "u1", "SetReportLogo", new JObject { ["stream-id"] = "up" });
        // The subscribe frame is [10, stream id], carrying the id that the call argument named.
        var subscribe = m_client.Receive();
        Assert.Equal(new JArray(10, "up"), subscribe);
        // The whole upload goes in one data frame [9, id, base64 text], followed by the completion
        // frame [7, id].
        m_client.Send(9, "up", Convert.ToBase64String(logo));
        m_client.Send(7, "up");
        // The void call's result arrives as null, and only after the upload has completed.
        Assert.Equal(new JArray(2, "u1", null), m_client.Receive());
        Assert.Equal(logo, m_server.Logo);

        // Download: the result names a stream; subscribing pulls it in chunks until completed.
        m_client.Send(1, "d1", "GetReportLogo");
        var headers = m_client.Receive()[2];
        // content-length is carried as a string in the headers: "300000" for this logo.
        Assert.Equal(logo.Length.ToString(), (string)headers["content-length"]);
        m_client.Send(10, (string)headers["stream-id"]);
        var received = new MemoryStream();
        JArray frame;
        while ((int)(frame = m_client.Receive())[0] == 9)
            received.Write(frame[2].ToObject<byte[]>());
        // The loop stops at the first frame that is not data, which must be the completion for the
        // same stream id.
        Assert.Equal(new JArray(7, (string)headers["stream-id"]), frame);
        Assert.Equal(logo, received.ToArray());
    }
}
