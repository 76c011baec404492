using System.Net;
using System.Net.Sockets;
using Gardezo.BPIM;

namespace OlderBpim.Tests;

/// <summary>
/// The older BPIM server as 039's App hosts it: new BPIMServer(appData, exceptionManager, log),
/// Initialize, Start ... Stop. The exception manager is 027's WinForms crash reporter, which does
/// not run here: null is handed in. SystemConfiguration.xml in a temporary app-data folder points
/// the web, WebSocket and FastCGI ports at free loopback ports.
/// </summary>
public sealed class OlderServer : IDisposable
{
    public string AppDataPath { get; } = Path.Combine(Path.GetTempPath(), "older-bpim-" + Guid.NewGuid().ToString("N"));
    public int WebPort { get; } = FreePort();
    public int WebSocketPort { get; } = FreePort();
    public int FastCgiPort { get; } = FreePort();
    public BPIMServer Server { get; }

    public OlderServer()
    {
        // The module managers read Configuration/Core, FrontEnd and RTF relative to the working
        // folder (the program's own folder when the app starts), as 039 ships them.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Directory.CreateDirectory(AppDataPath);
        WriteConfiguration(AppDataPath, WebPort, WebSocketPort, FastCgiPort);
        Server = new BPIMServer(AppDataPath, null, new Gardezo.Platform.Logger());
        Server.Initialize();
        try
        {
            Server.Start();
        }
        catch (PlatformNotSupportedException)
        {
            // Start's last step, the USB hot-plug monitor, uses WMI (Windows only); the WebSocket,
            // FastCGI and web servers are running by then.
        }
    }

    public static void WriteConfiguration(string appDataPath, int webPort, int webSocketPort, int fastCgiPort)
    {
        File.WriteAllText(Path.Combine(appDataPath, "SystemConfiguration.xml"), $"""
            <SystemConfiguration>
              <Version>4</Version>
              <Ports>
                <WebServer>{webPort}</WebServer>
                <WebSocketServer>{webSocketPort}</WebSocketServer>
                <FastCgiServer>{fastCgiPort}</FastCgiServer>
              </Ports>
            </SystemConfiguration>
            """);
    }

    public void Dispose()
    {
        Server.Stop();
        try { Directory.Delete(AppDataPath, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

public sealed class OlderServerFixture : IDisposable
{
    public OlderServer Server { get; } = new();
    public void Dispose() => Server.Dispose();
}
