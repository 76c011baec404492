/*
 * Writes small configuration XML files into a temporary directory and checks how Configuration
 * loads them. An Include pulls in a base file, and the including file overrides or adds to its
 * values. A file whose Version is older is refused with an exception.
 */
using Gardezo.IqaCore;
using Gardezo.Platform.Pim;

namespace IqaCore.Tests;

public class ConfigurationTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("iqaconf").FullName;

    public void Dispose() => Directory.Delete(m_dir, true);

    [Fact]
    public void ConfigurationFileOverridesIncludedDefaults()
    {
        // base.xml is named without a directory and lies beside unit.xml. Its park frequency
        // survives, while the unit file's own Model and lock timeout win or add to it.
        File.WriteAllText(Path.Combine(m_dir, "base.xml"),
            "<Configuration><Version>2</Version><Model>iQA-base</Model><Tx><ParkFrequency_kHz>1500</ParkFrequency_kHz></Tx></Configuration>");
        var file = Path.Combine(m_dir, "unit.xml");
        File.WriteAllText(file,
            "<Configuration><Include>base.xml</Include><Version>2</Version><Model>iQA-0709</Model><Synth><LockTimeout_ms>250</LockTimeout_ms></Synth></Configuration>");

        var config = new Configuration(file);

        Assert.Equal("iQA-0709", config.Model);
        Assert.Equal(1500, config.Tx.ParkFrequency_kHz);
        Assert.Equal(250, config.Synth.LockTimeout_ms);
        // Neither file lists ports, yet Ports comes back as Port1 alone.
        Assert.Equal(new[] { FrontPort.Port1 }, config.Ports);
    }

    [Fact]
    public void PowerDeadZoneIsCheckedAgainstTheMergedVariance()
    {
        File.WriteAllText(Path.Combine(m_dir, "base.xml"),
            "<Configuration><Version>2</Version><Tx><PowerDeadZone_dB>0.5</PowerDeadZone_dB></Tx></Configuration>");
        var file = Path.Combine(m_dir, "unit.xml");
        File.WriteAllText(file,
            "<Configuration><Include>base.xml</Include><Version>2</Version><Tx><PowerVariance_dB>1</PowerVariance_dB></Tx></Configuration>");

        // PowerDeadZone_dB comes only from the base file and PowerVariance_dB only from the unit
        // file; both values must appear in the merged result.
        var config = new Configuration(file);

        Assert.Equal(0.5, config.Tx.PowerDeadZone_dB);
        Assert.Equal(1, config.Tx.PowerVariance_dB);
    }

    [Fact]
    public void ConfigurationOfOtherFormatIsRefused()
    {
        var file = Path.Combine(m_dir, "old.xml");
        File.WriteAllText(file, "<Configuration><Version>1</Version></Configuration>");

        // Assert.Throws demands exactly the type Exception, so a subclass thrown here would fail
        // the test.
        var e = Assert.Throws<Exception>(() => new Configuration(file));
        Assert.Contains("older incompatible format", e.Message);
    }
}
