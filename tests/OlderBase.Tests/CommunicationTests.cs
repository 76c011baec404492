/*
 * Two PDP streams on one free loopback UDP port act as server and client: Accept runs on a pool
 * task, the client opens, bytes go each way, and the client's Close must reset the server. Each
 * DataReceived handler only sets an event that the reader waits on. A serial stream is also
 * checked to fail on a port that does not exist.
 */
using System.Net;
using System.Net.Sockets;
using Gardezo.Communication;
using Mirotix.Platform.ProtoMan;
using ConnectionParameters = Gardezo.Platform.ProtoMan.ConnectionParameters;
using Stream = Mirotix.Platform.ProtoMan.Stream;

namespace OlderBase.Tests;

public class CommunicationTests
{
    private static int FreeUdpPort()
    {
        // Binding to port 0 lets the OS pick an unused port, and disposing the probe frees it for
        // the streams.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    private static byte[] ReadWhenReceived(Stream stream, ManualResetEventSlim received, int count)
    {
        // Waits up to three seconds for DataReceived, then expects the whole payload from a single
        // Read.
        Assert.True(received.Wait(3000), "no DATA segment arrived");
        var buffer = new byte[count];
        Assert.Equal(count, stream.Read(buffer, 0, count));
        return buffer;
    }

    [Fact]
    public async Task PdpPeersExchangeDataAndCloseResetsThePeer()
    {
        var parameters = new ConnectionParameters($"Stream=pdp;Host=127.0.0.1;Port={FreeUdpPort()}");
        IStreamFactory factory = new PDPStreamFactory();
        Stream server = factory.Create(parameters), client = factory.Create(parameters);
        var serverGot = new ManualResetEventSlim();
        var clientGot = new ManualResetEventSlim();
        var serverClosed = new ManualResetEventSlim();
        server.DataReceived += (_, _) => serverGot.Set();
        client.DataReceived += (_, _) => clientGot.Set();
        server.Closed += (_, _) => serverClosed.Set();

        Task accept = Task.Run(server.Accept);
        // Gives Accept time to start listening before the client opens.
        Thread.Sleep(100);
        client.Open();
        await accept.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.True(server.IsOpen() && client.IsOpen());

        client.Write(new byte[] { 1, 2, 3 }, 0, 3);
        Assert.Equal(new byte[] { 1, 2, 3 }, ReadWhenReceived(server, serverGot, 3));
        server.Write(new byte[] { 9, 8 }, 0, 2);
        Assert.Equal(new byte[] { 9, 8 }, ReadWhenReceived(client, clientGot, 2));

        client.Close();
        Assert.True(serverClosed.Wait(3000), "RST did not close the accepting side");
        Assert.False(server.IsOpen());
        // A reset stream reads zero bytes, the end-of-stream result.
        Assert.Equal(0, server.Read(new byte[4], 0, 4));
    }

    [Fact]
    public void SerialStreamToAMissingPortFailsToOpen()
    {
        IStreamFactory factory = new SerialStreamFactory("serial", -1);
        Stream stream = factory.Create(new ConnectionParameters("Stream=serial;PortName=/dev/ttyOLDERBASE0"));
        Assert.ThrowsAny<Exception>(() => stream.Open());
        Assert.False(stream.IsOpen());
        // Create itself rejects a connection string with no PortName, before any Open.
        Assert.Throws<ArgumentException>(() => factory.Create(new ConnectionParameters("Stream=serial")));
    }
}
