using System.Net;
using System.Net.Sockets;
using Gardezo.BpimBackEnd;
using Gardezo.PimServer;

namespace PimServer.Tests;

/// <summary>
/// What 035's App builds at start: an app-data folder with Logs under it, AppLog writing
/// Logs/PimServerLog.txt, and the back end over both. SystemConfiguration.xml points the three
/// ports at free loopback ports and turns the simulated instruments on.
/// </summary>
public sealed class PimServerHost : IDisposable
{
    public string AppDataPath { get; } = Path.Combine(Path.GetTempPath(), "pimserver-" + Guid.NewGuid().ToString("N"));
    public string LogPath => Path.Combine(AppDataPath, "Logs");
    public int WebPort { get; } = FreePort();
    public AppLog Log { get; }
    public BpimServer Server { get; }

    public PimServerHost()
    {
        // The back end reads Configuration/... relative to the working folder.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Directory.CreateDirectory(LogPath);
        File.WriteAllText(Path.Combine(AppDataPath, "SystemConfiguration.xml"), $"""
            <SystemConfiguration>
              <Version>4</Version>
              <EnableSimulatedInstruments>true</EnableSimulatedInstruments>
              <Ports>
                <WebServer>{WebPort}</WebServer>
                <WebSocketServer>{FreePort()}</WebSocketServer>
                <FastCgiServer>{FreePort()}</FastCgiServer>
              </Ports>
            </SystemConfiguration>
            """);
        Log = new AppLog(Path.Combine(LogPath, "PimServerLog.txt"));
        Server = new BpimServer(AppDataPath, Log);
    }

    public void Dispose()
    {
        // As App.OnExit.
        Server.DisposeInstruments();
        Server.Stop();
        try { Directory.Delete(AppDataPath, true); } catch (IOException) { }
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static bool Listening(int port)
    {
        using var client = new TcpClient();
        try { client.Connect(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }
}
