using System.Net;
using System.Net.Sockets;
using System.Text;
using Gardezo.Communication;
using Mirotix.Platform.ProtoMan;

namespace OlderDrivers.Tests;

/// <summary>
/// Device side of the iQA protocol on a PDP stream over 127.0.0.1: accepts the link, sends its
/// version, and answers every request with its id and a zero-filled payload, except Poll (7),
/// whose Info says ready with a new cache number and 5.0 V on the 5 V rail. Error ids turn a
/// request into an error reply (id 0 and the error type).
/// </summary>
sealed class FakeIqa : IDisposable
{
    public readonly string ConnectionString;
    public readonly Dictionary<byte, byte> Errors = new();
    public readonly List<byte> Requests = new();
    private readonly Link m_link;
    private readonly Task m_accept;
    private byte m_cache;

    public FakeIqa(string version = "IQA;4;9.9")
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        ConnectionString = $"Stream=pdp;Host=127.0.0.1;Port={port}";
        Stream stream = new PDPStreamFactory().Create(new ConnectionParameters(ConnectionString));
        m_link = new Link(stream, null);
        m_link.MessageReceived += OnMessage;
        m_accept = Task.Run(() =>
        {
            m_link.Accept();
            m_link.SendMessage(Encoding.ASCII.GetBytes(version));
        });
        Thread.Sleep(100);
    }

    private void OnMessage(byte[] message)
    {
        byte id = message[0];
        lock (Requests) Requests.Add(id);
        if (Errors.TryGetValue(id, out byte error))
        {
            m_link.SendMessage(new byte[] { 0, error });
            return;
        }
        var reply = new byte[120];
        reply[0] = id;
        if (id == 7)
        {
            reply[1] = 1;                                   // Ready
            reply[6] = 5000 >> 8; reply[7] = 5000 & 0xFF;   // Voltage5VA_mV
            reply[10] = ++m_cache;                          // CacheNumber
            reply[18] = 50;                                 // PollInterval_ms
        }
        m_link.SendMessage(reply);
    }

    public void Dispose()
    {
        try { m_link.Close(); } catch { }
    }
}
