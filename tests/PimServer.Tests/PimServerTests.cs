/*
 * Drives the PIM server back end through the same calls its windows and dialogs make, then checks
 * what the view model, the ports, the saved configuration and the log folder show. Each test
 * builds its own PimServerHost and disposes it at the end. The server is initialised before it is
 * started. The view model is created before Start, and the tests expect it to reflect the status
 * and text that Start sets.
 */
using System.IO.Compression;
using Gardezo.BpimBackEnd;
using Gardezo.PimServer.ViewModels;

namespace PimServer.Tests;

/// <summary>
/// 035's jobs, each through the calls its App, dialogs and windows make on the back end.
/// </summary>
public class PimServerTests
{
    [Fact]
    public void Main_window_model_follows_the_started_back_end()
    {
        using var host = new PimServerHost();
        var model = new ServerViewModel(host.Server, host.Log);
        host.Server.Initialize();
        host.Server.Start(false);

        // ServerIPPort holds only the web port number, as text. Every instrument found must report
        // Available once the servers are running.
        Assert.Equal("Running", model.ServerStatus);
        Assert.Contains("Servers Started.", model.Text);
        Assert.Equal(host.WebPort.ToString(), model.ServerIPPort);
        Assert.NotEmpty(model.Instruments);
        Assert.All(model.Instruments.Values, i => Assert.Equal("Available", i.Status));
    }

    [Fact]
    public void Settings_save_with_a_new_port_restarts_the_servers_on_it()
    {
        using var host = new PimServerHost();
        var model = new ServerViewModel(host.Server, host.Log);
        host.Server.Initialize();
        host.Server.Start(false);

        // SettingsDialog's Save when a port changed.
        int newWebPort = PimServerHost.FreePort();
        host.Server.SystemConfiguration.ServerPorts.WebServer = newWebPort;
        host.Server.Stop();
        host.Server.SaveSystemConfiguration();
        host.Server.CreateAndConfigureServers();
        host.Server.Start();

        Assert.Equal("Running", model.ServerStatus);
        Assert.Equal(newWebPort.ToString(), model.ServerIPPort);
        Assert.True(PimServerHost.Listening(newWebPort));
        Assert.False(PimServerHost.Listening(host.WebPort));
        Assert.Contains($"<WebServer>{newWebPort}</WebServer>", File.ReadAllText(Path.Combine(host.AppDataPath, "SystemConfiguration.xml")));
    }

    [Fact]
    public void Supervisor_password_refuses_a_wrong_one_and_takes_a_changed_one()
    {
        using var host = new PimServerHost();
        var configuration = host.Server.SystemConfigurationManager;

        // SupervisorDialog, then ChangePasswordDialog.
        Assert.False(configuration.CheckSupervisorPassword("not the password"));
        // Saving returns true, and from then on only the new password passes the check.
        Assert.True(configuration.SaveSupervisorPassword("changed-password"));
        Assert.True(configuration.CheckSupervisorPassword("changed-password"));
        Assert.False(configuration.CheckSupervisorPassword("not the password"));
    }

    [Fact]
    public void Exception_dialog_report_zips_the_server_log_and_configuration()
    {
        using var host = new PimServerHost();

        // App's handling of a failed Initialize, up to the dialog's log file.
        host.Log.LogError("Error initializing server.", new InvalidOperationException("initialize failed"));
        // The error logged on the line above must appear in PimServerLog.txt inside the zip whose
        // path CollectLogFiles returns.
        string report = LogAggregator.CollectLogFiles(host.AppDataPath, host.LogPath, host.Server.ActiveInstruments, host.Server.ActiveInstrumentGroups);

        using var zip = ZipFile.OpenRead(report);
        Assert.NotNull(zip.GetEntry("SystemConfiguration.xml"));
        using var reader = new StreamReader(zip.GetEntry("PimServerLog.txt")!.Open());
        Assert.Contains("initialize failed", reader.ReadToEnd());
    }

    [Fact]
    public void Start_prunes_log_bundles_beyond_50_MB()
    {
        using var host = new PimServerHost();
        string old = Path.Combine(host.LogPath, "PimServerLog-2000-01-01_000000.zip");
        // A single 60 MB bundle already exceeds the 50 MB limit passed to RemoveOldLogs, so it
        // must be deleted while the current text log stays.
        using (var stream = File.Create(old)) stream.SetLength(60L * 1024 * 1024);
        string log = Path.Combine(host.LogPath, "PimServerLog.txt");

        // App.OnStartup's last step.
        LogFileManager.RemoveOldLogs(host.LogPath, 50);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(log));
    }
}
