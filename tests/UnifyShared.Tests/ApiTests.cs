/*
 * Drives the app's UnifyApi server end to end over a loopback TCP socket. ApiTests starts the app
 * and the server, connects, and reads the first frame; Call then writes one length-prefixed JSON
 * request and reads frames until the matching reply. ApiStateTests and ApiTestConfigurationTests
 * each hold their own ApiTests and go through CallPublic, so each test gets its own connection and
 * its Dispose stops the server again. A request carries 1, an id and a method name; a reply whose
 * first element is 2 or 3 and whose second is that id answers it, and its third element holds the
 * result.
 */
using System.Net.Sockets;
using System.Text;
using Gardezo.UnifyApi;
using Gardezo.UnifyShared;
using Newtonsoft.Json.Linq;

namespace UnifyShared.Tests;

/// <summary>
/// The app's UnifyApi server on 127.0.0.1 over the 4-byte length + JSON transport.
/// </summary>
public class ApiTests : IDisposable
{
    /// <summary>
    /// Built with 0 rather than a fixed port; the client connects on whatever BoundPort reports
    /// after the server has started on it.
    /// </summary>
    private readonly TcpServerTransport m_transport = new(0);
    private readonly TcpClient m_tcp = new();
    private readonly NetworkStream m_stream;

    public ApiTests()
    {
        App.Start();
        AppResources.UnifyApiServer.Start(m_transport);
        m_tcp.Connect("127.0.0.1", m_transport.BoundPort);
        m_stream = m_tcp.GetStream();
        m_stream.ReadTimeout = 10000;
        // Reading this frame also waits until the server has taken the connection, before any Call
        // is made.
        Receive(); // welcome
    }

    public void Dispose()
    {
        m_tcp.Dispose();
        AppResources.UnifyApiServer.Stop();
    }

    /// <summary>
    /// Lets the other test classes, which use an ApiTests instance as their connection, reach the
    /// private Call.
    /// </summary>
    public JArray CallPublic(string id, string name, params object[] args) => Call(id, name, args);

    private JArray Call(string id, string name, params object[] args)
    {
        // The request is a JSON array of 1, the id, the method name and then each argument in
        // order; Call("s", "GetSettings") sends 1, "s" and "GetSettings" only. It is encoded to
        // UTF-8 first, because the prefix counts bytes, not characters.
        var data = Encoding.UTF8.GetBytes(new JArray(new object[] { 1, id, name }.Concat(args).ToArray()).ToString());
        // BitConverter writes the 4-byte length in the host's byte order.
        m_stream.Write(BitConverter.GetBytes(data.Length));
        m_stream.Write(data);
        // Frames that do not answer this id are read and dropped. Only a kind of 2 or 3 with the
        // same id ends the loop, so a reply that never comes ends in the read timeout.
        while (true)
        {
            var reply = Receive();
            if ((int)reply[0] is 2 or 3 && (string)reply[1] == id)
                return reply;
        }
    }

    private JArray Receive()
    {
        while (true)
        {
            // A zero or negative length carries no body; it is skipped and the next 4 bytes are
            // read as a new header.
            var length = BitConverter.ToInt32(ReadExactly(4));
            if (length > 0)
                return JArray.Parse(Encoding.UTF8.GetString(ReadExactly(length)));
        }
    }

    private byte[] ReadExactly(int count)
    {
        var buffer = new byte[count];
        // Stream.ReadExactly keeps reading until the buffer is full and throws if the connection
        // ends first, so a frame split across TCP segments still arrives whole.
        m_stream.ReadExactly(buffer);
        return buffer;
    }

    [Fact]
    public void GetSettingsAndGetDevicesAndNewReportAnswerOverTcp()
    {
        var settings = Call("s", "GetSettings");
        Assert.Equal(2, (int)settings[0]);
        Assert.Equal(AppResources.ConfigurationManager.AppState.DistanceUnit.ToString(), (string)settings[2]["DistanceUnit"]);

        var devices = Call("d", "GetDevices");
        Assert.Equal(2, (int)devices[0]);
        Assert.Equal(AppResources.DeviceManager.Devices.Count, ((JArray)devices[2]).Count);

        // An image is recorded first so that the report has an item for NewReport to clear;
        // without it the Empty check would pass with nothing done.
        AppResources.ReportModel.RecordImage(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="), ".png", "x", new[] { "t" }, null);
        var newReport = Call("r", "NewReport");
        Assert.Equal(2, (int)newReport[0]);
        Assert.Empty(AppResources.ReportModel.ItemModels);
    }
}

public class ApiStateTests : IDisposable
{
    private readonly ApiTests m_api = new();
    public void Dispose() => m_api.Dispose();

    [Fact]
    public void ANewStateMadeOverTheApiIsListed()
    {
        // The "N" format gives 32 hex digits with no dashes. Six of them keep this state's name
        // apart from the other states GetStates lists.
        var name = "Api state " + Guid.NewGuid().ToString("N")[..6];
        Assert.Equal(2, (int)m_api.CallPublic("n", "NewState", name)[0]);
        var states = m_api.CallPublic("g", "GetStates");
        Assert.Contains(name, states[2].Select(t => (string)t));
    }
}

public class ApiTestConfigurationTests : IDisposable
{
    private readonly ApiTests m_api = new();
    public void Dispose() => m_api.Dispose();

    private string NewLimit(LimitType type)
    {
        var limit = JObject.FromObject(new Limit { Name = type.ToString(), Type = type, MeasurementType = MeasurementType.ReturnLoss, Y = -15, YUnit = Unit.dB });
        var reply = m_api.CallPublic("l", "ConfigureLimit", limit, (int)ConfigurationMode.Create);
        Assert.True((bool)reply[2]["Success"], reply.ToString());
        return (string)reply[2]["Limit"]["Id"];
    }

    [Fact]
    public void ATestWithTwoTracesLimitsAndMarkersIsReadBack()
    {
        var maxId = NewLimit(LimitType.Maximum);
        var minId = NewLimit(LimitType.Minimum);
        var name = "Api test " + Guid.NewGuid().ToString("N")[..6];
        // Tr1 names its limit by id. Tr2 gives only a Minimum type and no id, and the read-back
        // expects it to resolve to minId.
        var test = new Test
        {
            Name = name,
            Traces = new List<Trace>
            {
                new() { Id = "Tr1", MeasurementType = MeasurementType.ReturnLoss,
                    TraceLimits = new List<TraceLimit> { new() { Limit = new Limit { Id = maxId }, Enabled = true, LimitVersion = "1" } },
                    Markers = new List<Marker> { new() { Id = "1", Type = MarkerType.Peak, SearchType = MarkerSearchType.EntireTrace } } },
                new() { Id = "Tr2", MeasurementType = MeasurementType.ReturnLoss,
                    TraceLimits = new List<TraceLimit> { new() { Limit = new Limit { Type = LimitType.Minimum }, Enabled = true } } },
            }
        };
        var configured = m_api.CallPublic("c", "ConfigureTest", JObject.FromObject(test), (int)ConfigurationMode.Create);
        Assert.Equal(2, (int)configured[0]);

        var read = m_api.CallPublic("g", "GetTests")[2].Single(t => (string)t["Test"]["Name"] == name)["Test"];
        var traces = (JArray)read["Traces"];
        // Two traces were sent, but the stored test is read back with MaxOpenTraces traces.
        Assert.Equal(Gardezo.UnifyShared.Models.UserStateModel.MaxOpenTraces, traces.Count);
        // True only when the trace lists that limit id as enabled; a limit listed but disabled
        // counts as false, as does one not listed at all.
        bool Enabled(JToken trace, string id) => trace["TraceLimits"].Any(l => (string)l["Limit"]["Id"] == id && (bool)l["Enabled"]);
        Assert.True(Enabled(traces[0], maxId));
        Assert.False(Enabled(traces[0], minId));
        Assert.True(Enabled(traces[1], minId));
        Assert.False(Enabled(traces[1], maxId));

        var markers = (JArray)traces[0]["Markers"];
        // One marker was sent and four come back. The first keeps its type and reads back with the
        // id Mkr_1, and the next slot has an empty id.
        Assert.Equal(4, markers.Count);
        Assert.Equal("Mkr_1", (string)markers[0]["Id"]);
        Assert.Equal(nameof(MarkerType.Peak), (string)markers[0]["Type"]);
        Assert.Equal("", (string)markers[1]["Id"]);
    }

    [Fact]
    public void ATraceWithNoIdIsConfigured()
    {
        var name = "Api test " + Guid.NewGuid().ToString("N")[..6];
        var test = new Test { Name = name, Traces = new List<Trace> { new() { MeasurementType = MeasurementType.ReturnLoss } } };
        var configured = m_api.CallPublic("c", "ConfigureTest", JObject.FromObject(test), (int)ConfigurationMode.Create);
        Assert.Equal(2, (int)configured[0]);

        var read = m_api.CallPublic("g", "GetTests")[2].Single(t => (string)t["Test"]["Name"] == name)["Test"];
        Assert.Equal(nameof(MeasurementType.ReturnLoss), (string)read["Traces"][0]["MeasurementType"]);
    }

    [Fact]
    public void ATraceLimitWithNoLimitIsReportedAndTheTestStillConfigured()
    {
        var test = new Test { Name = "Api test " + Guid.NewGuid().ToString("N")[..6], Traces = new List<Trace>
            { new() { Id = "Tr1", MeasurementType = MeasurementType.ReturnLoss, TraceLimits = new List<TraceLimit> { new() { Enabled = true } } } } };
        var configured = m_api.CallPublic("c", "ConfigureTest", JObject.FromObject(test), (int)ConfigurationMode.Create);
        Assert.Equal(2, (int)configured[0]);
        // The reply is still kind 2; the missing limit shows up only as an error message, matched
        // exactly, trailing newline included.
        Assert.Contains("Unable to find matching limit.\n", configured[2]["ErrorMessages"].Select(m => (string)m));
    }

    [Fact]
    public void AFailedLimitModifyLeavesTheStoredLimitAsItWas()
    {
        var id = NewLimit(LimitType.Maximum);
        // A new name with a Y unit that return loss does not take.
        var change = JObject.FromObject(new Limit { Id = id, Name = "Renamed", YUnit = Unit.dBm, Y = -20 });
        var reply = m_api.CallPublic("m", "ConfigureLimit", change, (int)ConfigurationMode.Modify);
        Assert.False((bool)reply[2]["Success"], reply.ToString());

        var stored = AppResources.ConfigurationManager.UserState.Limits.Single(l => l.Id == id);
        // The stored limit uses the platform's own unit type. Its label, unit and first Y are
        // compared as one tuple against what NewLimit set: "Maximum", dB, -15.
        Assert.Equal(("Maximum", Gardezo.Platform.Units.Unit.dB, -15.0), (stored.Label, stored.YUnit, stored.Y1));
    }

    [Fact]
    public void AnInvalidTraceIsRefused()
    {
        var test = new Test { Name = "Invalid", Traces = new List<Trace> { new() { Id = "Tr1", IsValid = false } } };
        var reply = m_api.CallPublic("c", "ConfigureTest", JObject.FromObject(test), (int)ConfigurationMode.Create);
        Assert.False((bool)reply[2]["Success"]);
        Assert.Contains("Cannot set value 'null' to non-nullable type 'Gardezo.UnifyApi.Trace.InstrumentType'", reply[2]["ErrorMessages"].Select(m => (string)m));
    }
}
