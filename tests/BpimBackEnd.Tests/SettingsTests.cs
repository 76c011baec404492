/*
 * Each test starts and disposes its own back ends instead of sharing a fixture. The tests cover
 * the transmitter timeout through the XML API and across a restart on the same data folder. They
 * check the supervisor password through the configuration manager, and the log archive written by
 * generatelogfile.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace BpimBackEnd.Tests;

/// <summary>
/// Settings, supervisor password, licensed features and logs, through the running back end.
/// </summary>
public class SettingsTests
{
    private static readonly XNamespace NS = "http://www.instruments.example";

    /// <summary>
    /// Each call opens a fresh HttpClient and gets a fresh token from connect, then returns the
    /// single Response element of the command.
    /// </summary>
    private static async Task<XElement> Api(BackEnd backEnd, string command)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        string Url(string path) => $"http://127.0.0.1:{backEnd.WebPort}/api/{path}";
        var token = (string)XDocument.Parse(await http.GetStringAsync(Url("connect"))).Descendants(NS + "Token").Single();
        return XDocument.Parse(await http.GetStringAsync(Url($"{token}/{command}"))).Descendants(NS + "Response").Single();
    }

    [Fact]
    public async Task Tx_timeout_is_checked_saved_and_read_back_after_a_restart()
    {
        string appData = Path.Combine(Path.GetTempPath(), "bpim-" + Guid.NewGuid().ToString("N"));
        using (var backEnd = new BackEnd(appData))
        {
            // Five seconds is below the accepted range of 10 to 1000, so the response carries a
            // Status with this message instead of a value.
            var refused = await Api(backEnd, "settxontimeout?Integer=5");
            Assert.Equal("Invalid timeout value (5s). Supported values are from 10s to 1000s", (string)refused.Element(NS + "Status")!.Element(NS + "Message")!);
            // An accepted value is echoed back as the response's Integer.
            Assert.Equal(120, (int)(await Api(backEnd, "settxontimeout?Integer=120")).Element(NS + "Integer")!);
        }
        // The first back end is disposed before the second starts on the same folder, so the 120
        // read below can only come from what was saved there.
        try
        {
            using var restarted = new BackEnd(appData);
            Assert.Equal(120, restarted.Server.SystemConfigurationManager.TxTimeout_s);
        }
        finally
        {
            BackEnd.DeleteAppData(appData);
        }
    }

    [Fact]
    public void Supervisor_password_refuses_a_wrong_one_and_can_be_changed()
    {
        using var backEnd = new BackEnd();
        var settings = backEnd.Server.SystemConfigurationManager;
        // The password file is present in a fresh back end before any password has been saved.
        Assert.True(File.Exists(Path.Combine(backEnd.AppDataPath, "SM.dat")));
        Assert.False(settings.CheckSupervisorPassword("not the password"));
        // A null password is refused rather than throwing.
        Assert.False(settings.CheckSupervisorPassword(null));

        Assert.True(settings.SaveSupervisorPassword("n3w-secret"));
        Assert.True(settings.CheckSupervisorPassword("n3w-secret"));
        // The check is case-sensitive: changing the case of one letter makes the password fail.
        Assert.False(settings.CheckSupervisorPassword("N3W-secret"));
    }

    [Fact]
    public async Task Generatelogfile_zips_the_server_log()
    {
        using var backEnd = new BackEnd();
        var zipPath = (string)(await Api(backEnd, "generatelogfile")).Element(NS + "String")!;
        // The response's String is the path of the archive, which lies under the Logs folder of
        // the back end's data path.
        Assert.StartsWith(Path.Combine(backEnd.AppDataPath, "Logs"), zipPath);
        using var zip = ZipFile.OpenRead(zipPath);
        // The archive must hold a non-empty server log as well as the system configuration.
        Assert.Contains(zip.Entries, e => e.Name == "PimServerLog.txt" && e.Length > 0);
        Assert.Contains(zip.Entries, e => e.Name == "SystemConfiguration.xml");
    }
}
