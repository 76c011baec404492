/*
 * Connects an RTF to the simulated RtfDevice through a registered stream factory and checks what
 * Connect reads from it. It also refuses a device announcing another protocol. The remaining tests
 * round-trip the XML configuration, including a value that was never set, and refuse a newer
 * format version.
 */
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Protoman;
using Gardezo.RtfCore;
using Gardezo.RTFCore;

namespace RtfCore.Tests;

public class RtfTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("rtf").FullName;
    private readonly string m_config;

    public RtfTests()
    {
        RTF.UsbDetectionEnabled = false;
        m_config = Path.Combine(m_dir, "rtf.xml");
        // Every RTF here reads this file; its LO offset of −1000 kHz is checked again after a
        // write and re-read.
        File.WriteAllText(m_config, "<RTF><Version>1</Version><Rx><LOFrequencyOffset_kHz>-1000</LOFrequencyOffset_kHz></Rx></RTF>");
    }

    public void Dispose() => Directory.Delete(m_dir, true);

    private RTF NewRtf()
    {
        var rtf = new RTF(m_config, null, null!);
        // The factory is registered under the name "sim", which connection strings select with
        // Stream=sim.
        rtf.AddStreamFactory(new SimulatedStreamFactory("sim"));
        return rtf;
    }

    [Fact]
    public void ConnectOverRegisteredFactoryPollsAndSetsOperatingMode()
    {
        // The device is created first, listening on the simulated host that Connect then reaches
        // through Host=rtf-ok.
        using var device = new RtfDevice("rtf-ok");
        var rtf = NewRtf();
        string? opened = null;
        rtf.Opened += (s, v) => opened = v;

        rtf.Connect("Stream=sim;Host=rtf-ok;SerialNumber=R1");
        try
        {
            Assert.True(rtf.IsOpened);
            Assert.Equal("2;RTF;1;9.9.9", opened);
            Assert.Equal(12000, rtf.Info.Voltage12V);
            // The device sends the raw value 253, so the temperature is held in tenths of a
            // degree: 253 / 10 = 25.3.
            Assert.Equal(25.3f, rtf.Info.Temperature, 3);
            Assert.Equal(RTFAlarmID.SwitchFail, rtf.Info.Alarms);
            Assert.Equal(RTFResetID.BrownOutReset, rtf.Info.Resets);
            Assert.Equal(RTF.PowerState.On, rtf.PowerStatus);
            // Connect forces the operating switch state; reading it back from the unit maps to it.
            Assert.Equal(RtfMode.Default, rtf.Mode);
            Assert.Equal("RTF-4G", rtf.Model);
        }
        finally
        {
            // Close runs in finally so that a failed assertion still shuts down the link to the
            // device.
            rtf.Close();
        }
    }

    [Fact]
    public void ConnectRefusesAnotherProtocol()
    {
        using var device = new RtfDevice("rtf-other", "IQA;4;1.0");
        var rtf = NewRtf();

        var e = Assert.Throws<ConnectionException>(() => rtf.Connect("Stream=sim;Host=rtf-other"));

        // The protocol check fails inside Connect and arrives wrapped as the inner exception; the
        // RTF stays closed.
        Assert.Contains("Invalid protocol name", e.InnerException!.Message);
        Assert.False(rtf.IsOpened);
    }

    [Fact]
    public void ConfigurationWriteThenReadKeepsValues()
    {
        var config = new Gardezo.RtfCore.Configuration(m_config);
        Assert.Equal(-1000, config.Rx.LOFrequencyOffset_kHz);
        config.Rx.Averaging = 32;
        config.Rx.RLThreshold_dB = -80.5;
        config.Reflectometer.MaxDistStep_m = 0.5;
        var file = Path.Combine(m_dir, "written.xml");

        config.Write(file);
        var read = new Gardezo.RtfCore.Configuration(file);

        Assert.Equal(32, read.Rx.Averaging);
        Assert.Equal(-80.5, read.Rx.RLThreshold_dB);
        Assert.Equal(-1000, read.Rx.LOFrequencyOffset_kHz);
        // RLPriRxCal is set in neither file, so this checks the value Write and the reader give a
        // field that was never assigned.
        Assert.Equal(RtfMode.RlMonotonic, read.Rx.RLPriRxCal);
        Assert.Equal(0.5, read.Reflectometer.MaxDistStep_m);
    }

    [Fact]
    public void ConfigurationReadsThePimMonotonicLimit()
    {
        var file = Path.Combine(m_dir, "limit.xml");
        File.WriteAllText(file, "<RTF><Version>1</Version><Rx><PIMMonotonicLimit_dBm>-62.5</PIMMonotonicLimit_dBm></Rx></RTF>");

        Assert.Equal(-62.5, new Gardezo.RtfCore.Configuration(file).Rx.PIMMonotonicLimit_dBm);
    }

    [Fact]
    public void ConfigurationOfNewerVersionIsRefused()
    {
        var file = Path.Combine(m_dir, "newer.xml");
        File.WriteAllText(file, "<RTF><Version>2</Version></RTF>");

        // Assert.Throws matches the exact type, so the refusal is a plain Exception, not a
        // subclass.
        var e = Assert.Throws<Exception>(() => new Gardezo.RtfCore.Configuration(file));
        Assert.Contains("newer incompatible format", e.Message);
    }
}
