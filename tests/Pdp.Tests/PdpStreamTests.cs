/*
 * Tests the PDP stream over UDP on loopback. Both peers use the same connection string; one side
 * calls Accept on a pool thread while the other calls Open. DataReceived events gate each Read, a
 * Close on one side fires Closed on the accepting side, a lost SYN is resent, and the older
 * PDPStreamFactory interoperates with the newer stream.
 */
using System.Net;
using System.Net.Sockets;
using Gardezo.Pdp;
using ProtomanStream = Gardezo.Platform.Protoman.Stream;

namespace Pdp.Tests;

public class PdpStreamTests
{
    private static int FreeUdpPort()
    {
        // Binding to port 0 makes the OS choose a free port; disposing releases it for the streams
        // to use.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    private static byte[] ReadWhenReceived(ProtomanStream stream, ManualResetEventSlim received, int count)
    {
        // Waiting for DataReceived first means Read runs only after a segment has arrived, and the
        // next assertion requires the full count in one call.
        Assert.True(received.Wait(3000), "no DATA segment arrived");
        var buffer = new byte[count];
        Assert.Equal(count, stream.Read(buffer, 0, count));
        return buffer;
    }

    [Fact]
    public async Task PeersExchangeDataBothWaysAndCloseSendsReset()
    {
        string connection = $"Host=127.0.0.1;Port={FreeUdpPort()}";
        var factory = new PdpStreamFactory("PDP");
        ProtomanStream server = factory.Create(connection), client = factory.Create(connection);
        var serverGot = new ManualResetEventSlim();
        var clientGot = new ManualResetEventSlim();
        var serverClosed = new ManualResetEventSlim();
        server.DataReceived += (_, _) => serverGot.Set();
        client.DataReceived += (_, _) => clientGot.Set();
        server.Closed += (_, _) => serverClosed.Set();

        // Accept runs on a pool thread because it does not return until a peer opens; the 100 ms
        // sleep lets it start listening before Open.
        Task accept = Task.Run(server.Accept);
        Thread.Sleep(100);
        client.Open();
        // WaitAsync throws TimeoutException if the handshake has not completed within 3 seconds.
        await accept.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.True(server.IsOpen() && client.IsOpen());

        client.Write(new byte[] { 1, 2, 3 }, 0, 3);
        Assert.Equal(new byte[] { 1, 2, 3 }, ReadWhenReceived(server, serverGot, 3));
        server.Write(new byte[] { 9, 8 }, 0, 2);
        Assert.Equal(new byte[] { 9, 8 }, ReadWhenReceived(client, clientGot, 2));

        // The client's Close must reach the server and raise its Closed event.
        client.Close();
        Assert.True(serverClosed.Wait(3000), "RST did not close the accepting side");
        Assert.False(server.IsOpen());
    }

    [Fact]
    public async Task LostSynIsResentUntilThePeerListens()
    {
        string connection = $"Host=127.0.0.1;Port={FreeUdpPort()}";
        var client = new PdpStream(connection);
        var server = new PdpStream(connection);

        // Nothing listens yet: the first SYN (and its first resend) are lost.
        Task open = Task.Run(client.Open);
        Thread.Sleep(700);
        Assert.False(open.IsCompleted);
        // The server starts listening only now, so Open can succeed only through a later resend.
        Task accept = Task.Run(server.Accept);

        await open.WaitAsync(TimeSpan.FromSeconds(3)); // throws TimeoutException without the resend
        await accept.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.True(client.IsOpen() && server.IsOpen());
        client.Close();
        server.Close();
    }

    [Fact]
    public async Task OlderPdpStreamSpeaksTheSameProtocol()
    {
        string connection = $"Host=127.0.0.1;Port={FreeUdpPort()}";
        var server = new PdpStream(connection);
        // The older factory takes a ConnectionParameters object built from the same string, not
        // the raw string.
        var client = new PDPStreamFactory("PDP").Create(new Gardezo.Platform.ProtoMan.ConnectionParameters(connection));
        var serverGot = new ManualResetEventSlim();
        var clientGot = new ManualResetEventSlim();
        server.DataReceived += (_, _) => serverGot.Set();
        client.DataReceived += (_, _) => clientGot.Set();

        Task accept = Task.Run(server.Accept);
        Thread.Sleep(100);
        client.Open();
        await accept.WaitAsync(TimeSpan.FromSeconds(3));

        client.Write(new byte[] { 5 }, 0, 1);
        Assert.True(serverGot.Wait(3000));
        var one = new byte[1];
        Assert.Equal(1, server.Read(one, 0, 1));
        Assert.Equal(5, one[0]);
        server.Write(new byte[] { 6, 7 }, 0, 2);
        Assert.True(clientGot.Wait(3000));
        var two = new byte[2];
        Assert.Equal(2, client.Read(two, 0, 2));
        Assert.Equal(new byte[] { 6, 7 }, two);
        client.Close();
        server.Close();
    }
}
