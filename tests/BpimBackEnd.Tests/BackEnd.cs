using System.Net;
using System.Net.Sockets;
using Gardezo.BpimBackEnd;
using Gardezo.Platform;
using NLog;

// One back end at a time: NLog's configuration is shared by the test process, and each back end
// that starts reconfigures it (archiving the other back ends' open log files).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BpimBackEnd.Tests;

/// <summary>
/// The back end as Program creates it: a BpimServer over a temporary app-data folder whose
/// SystemConfiguration.xml points the web, WebSocket and FastCGI ports at free ports, with the
/// simulated instruments on, taken through Run's life cycle (Initialize, Start, then
/// DisposeInstruments and Stop).
/// </summary>
public sealed class BackEnd : IDisposable
{
    public string AppDataPath { get; }
    public BpimServer Server { get; }
    public int WebPort => Server.SystemConfiguration.ServerPorts.WebServer;
    public int WebSocketPort => Server.SystemConfiguration.ServerPorts.WebSocketServer;
    public int FastCgiPort => Server.SystemConfiguration.ServerPorts.FastCgiServer;
    private readonly bool m_keepAppData;

    /// <summary>
    /// With an app-data folder given (a restart), it is kept when the server stops; prepare runs
    /// on the folder before the server is created.
    /// </summary>
    public BackEnd(string? appDataPath = null, Action<string>? prepare = null)
    {
        m_keepAppData = appDataPath != null;
        AppDataPath = appDataPath ?? Path.Combine(Path.GetTempPath(), "bpim-" + Guid.NewGuid().ToString("N"));
        // The managers read Configuration/... relative to the working folder, as the program does
        // when started from its own folder.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Directory.CreateDirectory(AppDataPath);
        var configuration = Path.Combine(AppDataPath, "SystemConfiguration.xml");
        if (!File.Exists(configuration))
            File.WriteAllText(configuration, $"""
            <SystemConfiguration>
              <Version>4</Version>
              <ReportsFolder>{Path.Combine(AppDataPath, "Reports")}</ReportsFolder>
              <EnableSimulatedInstruments>true</EnableSimulatedInstruments>
              <Ports>
                <WebServer>{FreePort()}</WebServer>
                <WebSocketServer>{FreePort()}</WebSocketServer>
                <FastCgiServer>{FreePort()}</FastCgiServer>
              </Ports>
            </SystemConfiguration>
            """);
        prepare?.Invoke(AppDataPath);
        var logger = new LevelledLogger("BpimServer", Path.Combine(AppDataPath, "Logs", "PimServerLog.txt"), LogLevel.Info, true);
        Server = new BpimServer(AppDataPath, logger);
        Server.Initialize();
        Server.Start(false);
    }

    public void Dispose()
    {
        Server.DisposeInstruments();
        Server.Stop();
        if (!m_keepAppData)
            DeleteAppData(AppDataPath);
    }

    public static void DeleteAppData(string path)
    {
        try { Directory.Delete(path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static bool Listening(int port)
    {
        using var client = new TcpClient();
        try { client.Connect(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
