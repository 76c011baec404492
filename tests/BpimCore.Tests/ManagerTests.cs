using Gardezo.BpimCore.Aisg;
using Gardezo.BpimCore.Dtp;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.FtdiSharp;
using NLog;

namespace BpimCore.Tests;

/// <summary>
/// The managers as the back end creates them, on a machine with no USB, DAQ or network device.
/// </summary>
public class ManagerTests
{
    [Fact]
    public void ScanWithNoDevicesFindsNothingButReadsTheShippedConfigurations()
    {
        using var appData = new TempFolder();
        string core = Shipped.CoreFolder;
        var monitor = new FTDIMonitor();
        // The BPIM managers also create a Windows calibration folder relative to the working
        // directory: keep it in the temp folder.
        string cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = appData.Path;
        try
        {
            var iba = new IbaTransceiverManager(core, appData.Path, monitor, LogLevel.Info);
            Assert.Empty(iba.Transceivers);
            Assert.Equal(7, iba.Configurations.Count);
            Assert.Equal(Shipped.Core("iBA-0703A-1.xml"), iba.GetConfigFilePath("iBA-0703A", 1));
            Assert.Equal(Shipped.Core("iBA-1800F.xml"), iba.GetConfigFilePath("iBA-1800F", 1));
            Assert.Null(iba.GetConfigFilePath("iBA-0000X", 1));

            Assert.Empty(new IbaFrontEndManager(core, appData.Path, monitor).FrontEnds);
            Assert.Empty(new IqaTransceiverManager(core, appData.Path, monitor, LogLevel.Info).Transceivers);
            Assert.Empty(new IqaFrontEndManager(core, appData.Path).FrontEnds);
            Assert.Empty(new BpimTransceiverManager(core, appData.Path, monitor, LogLevel.Info).Transceivers);
            Assert.Empty(new BpimFrontEndManager(Path.Combine(appData.Path, "FrontEnd"), appData.Path).FrontEnds);
            Assert.Empty(new RtfManager(Path.Combine(appData.Path, "RTF"), appData.Path, monitor).RtfModules);
            Assert.Empty(new AisgManager(appData.Path, monitor).AisgModules);
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
        }
    }

    [Fact]
    public void AnIbaIsMadeWithTheShippedRtfConfigurationAndItsStartReachesTheUsbDevice()
    {
        using var appData = new TempFolder();
        // The RTF file the iBA manager hands on: Default.xml in the RTF folder beside Core.
        string rtf = Path.Combine(Directory.GetParent(Shipped.CoreFolder)!.FullName, "RTF", "Default.xml");
        var iba = new IbaTransceiver("IB0001", Shipped.Core("iBA-0703A-1.xml"), null, rtf, Path.Combine(appData.Path, "Calibration", "RTF"),
            new FTDIMonitor(), Path.Combine(appData.Path, "Logs"), true, false, null, LogLevel.Info);

        var error = Assert.ThrowsAny<Exception>(iba.Start);
        Assert.Contains("FT_DEVICE_NOT_FOUND", error.ToString());
    }
}
