/*
 * Checks that a network Activate with nothing listening reports through the Ranger's Error event
 * instead of throwing. It expects exactly one ConnectionException with its message, and the Ranger
 * must stay unopened.
 */
using Gardezo.RtfCore;
using Mirotix.IQACore;

namespace OlderDrivers.Tests;

public sealed class RangerTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("ranger").FullName;

    public void Dispose() => Directory.Delete(m_dir, true);

    [Fact]
    public void ActivatingOverTheNetworkWithNoRtfReportsTheConnectError()
    {
        // A static setting, so it stays off for any later test in the same process.
        RTF.UsbDetectionEnabled = false;
        string rtfConfig = Path.Combine(m_dir, "rtf.xml");
        File.WriteAllText(rtfConfig, "<RTF><Version>1</Version></RTF>");
        var iqa = new IQA(null, null, rtfConfig, null, null);
        var errors = new List<(string Message, Exception Error)>();
        // Assert.Single below needs exactly one Error event, so a retry that raised a second event
        // would fail the test.
        iqa.Ranger.Error += (sender, message, e) => errors.Add((message, e));
        iqa.Ranger.LinkedRTFIPaddress = "127.0.0.1";

        iqa.Ranger.Activate("127.0.0.1", "9997");

        var (message, error) = Assert.Single(errors);
        Assert.Equal("Failed to connect to RTF unit.", message);
        Assert.IsType<Gardezo.Platform.ConnectionException>(error);
        Assert.False(iqa.Ranger.IsOpened);
    }
}
