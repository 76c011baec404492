using System.Collections.Concurrent;
using Gardezo.Platform.Protoman;

namespace RtfCore.Tests;

public class LinkTests
{
    [Fact]
    public void FramedMessagesCrossTheLinkIntactBothWays()
    {
        var serverStream = new SimulatedStream("Host=link-frames");
        serverStream.Accept();
        var client = new Link(new SimulatedStream("Host=link-frames"), 0, null);
        var atServer = new BlockingCollection<byte[]>();
        var atClient = new BlockingCollection<byte[]>();
        client.MessageReceived += m => atClient.Add(m);
        Link? server = null;
        // A thread of its own: a busy thread pool could start the device after the client has given up.
        var accepted = Task.Factory.StartNew(() =>
        {
            while (!serverStream.IsOpen()) Thread.Sleep(1);
            server = new Link(serverStream, 0, null);
            server.MessageReceived += m => atServer.Add(m);
            server.Accept();
        }, TaskCreationOptions.LongRunning);

        client.Open();
        Assert.True(accepted.Wait(5000));
        Assert.True(client.IsOpen());

        // Frame bytes (sync 0x7E, escape 0x7D) inside the data must be escaped and restored.
        var request = new byte[] { 0x7E, 0x7D, 0x00, 0xFF, 0x7E };
        var reply = Enumerable.Range(0, 255).Select(i => (byte)i).ToArray();
        client.SendMessage(request);
        Assert.True(atServer.TryTake(out var got, 5000));
        Assert.Equal(request, got);
        server!.SendMessage(reply);
        Assert.True(atClient.TryTake(out got, 5000));
        Assert.Equal(reply, got);

        client.Close();
    }
}
