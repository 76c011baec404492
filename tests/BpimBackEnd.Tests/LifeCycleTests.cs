/*
 * Checks the back end's life cycle. Constructing a BackEnd brings its server to Running and opens
 * the web, WebSocket and FastCGI ports. Dispose then brings the server to Stopped and leaves none
 * of the three ports listening.
 */
using Gardezo.BpimBackEnd;

namespace BpimBackEnd.Tests;

public class LifeCycleTests
{
    [Fact]
    public void Starts_its_three_servers_and_stops_them()
    {
        var backEnd = new BackEnd();
        try
        {
            Assert.Equal(ServerStatus.Running, backEnd.Server.ServerStatus);
            Assert.True(BackEnd.Listening(backEnd.WebPort));
            Assert.True(BackEnd.Listening(backEnd.WebSocketPort));
            Assert.True(BackEnd.Listening(backEnd.FastCgiPort));
        }
        finally
        {
            // Dispose sits in finally so the back end is shut down even when an assertion above
            // fails; the checks after it then run on the disposed object.
            backEnd.Dispose();
        }
        Assert.Equal(ServerStatus.Stopped, backEnd.Server.ServerStatus);
        Assert.False(BackEnd.Listening(backEnd.WebPort));
        Assert.False(BackEnd.Listening(backEnd.WebSocketPort));
        Assert.False(BackEnd.Listening(backEnd.FastCgiPort));
    }
}
