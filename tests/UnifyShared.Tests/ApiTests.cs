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
        Receive(); // welcome
    }

    public void Dispose()
    {
        m_tcp.Dispose();
        AppResources.UnifyApiServer.Stop();
    }

    public JArray CallPublic(string id, string name, params object[] args) => Call(id, name, args);

    private JArray Call(string id, string name, params object[] args)
    {
        var data = Encoding.UTF8.GetBytes(new JArray(new object[] { 1, id, name }.Concat(args).ToArray()).ToString());
        m_stream.Write(BitConverter.GetBytes(data.Length));
        m_stream.Write(data);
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
            var length = BitConverter.ToInt32(ReadExactly(4));
            if (length > 0)
                return JArray.Parse(Encoding.UTF8.GetString(ReadExactly(length)));
        }
    }

    private byte[] ReadExactly(int count)
    {
        var buffer = new byte[count];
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
        var name = "Api state " + Guid.NewGuid().ToString("N")[..6];
        Assert.Equal(2, (int)m_api.CallPublic("n", "NewState", name)[0]);
        var states = m_api.CallPublic("g", "GetStates");
        Assert.Contains(name, states[2].Select(t => (string)t));
    }
}
