using System.Text;
using Gardezo.Platform.Protoman;

namespace RtfCore.Tests;

/// <summary>
/// Plays the RTF unit over a simulated stream with the platform's Link: answers the version
/// handshake, then each request with its id and a payload built the way the unit sends it.
/// </summary>
sealed class RtfDevice : IDisposable
{
    private readonly SimulatedStream m_stream;
    private Link? m_link;
    private ushort m_switchBits;

    public ushort Voltage12V = 12000;
    public short Temp = 253;
    public string PartNumber = "RTF-4G";

    public RtfDevice(string host, string version = "RTF;1;9.9.9")
    {
        m_stream = new SimulatedStream("Host=" + host);
        m_stream.Accept();
        // A thread of its own: a busy thread pool could start the device after the client has given up.
        Task.Factory.StartNew(() =>
        {
            // The link's loop reads the stream at once, so it starts only after the client has
            // attached.
            while (!m_stream.IsOpen()) Thread.Sleep(1);
            m_link = new Link(m_stream, 0, null);
            m_link.MessageReceived += OnMessage;
            m_link.Accept();
            m_link.SendMessage(Encoding.ASCII.GetBytes(version));
        }, TaskCreationOptions.LongRunning);
    }

    private void OnMessage(byte[] message)
    {
        var reply = new List<byte> { message[0] };
        switch (message[0])
        {
            case 7: // GetPartNumber
                reply.AddRange(Encoding.ASCII.GetBytes(PartNumber));
                reply.Add(0);
                break;
            case 10: // GetSwitchState
                reply.Add((byte)(m_switchBits >> 8));
                reply.Add((byte)m_switchBits);
                break;
            case 24: // SetSwitchState
                m_switchBits = (ushort)(message[1] << 8 | message[2]);
                break;
            case 11: // Poll
                reply.Add(1);
                reply.Add((byte)(Voltage12V >> 8));
                reply.Add((byte)Voltage12V);
                reply.AddRange(new byte[] { 0, 0, 0, 80 });
                reply.Add(0x04); // alarms: SwitchFail
                reply.Add(0x01); // resets: BrownOutReset
                reply.Add((byte)(Temp >> 8));
                reply.Add((byte)Temp);
                break;
        }
        m_link!.SendMessage(reply.ToArray());
    }

    public void Dispose()
    {
        try { m_link?.Close(); } catch { }
    }
}
