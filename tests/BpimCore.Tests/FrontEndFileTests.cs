/*
 * Round-trips front-end configuration and calibration through their XML files in a TempFolder, and
 * checks which products are derived from the configured bands. The configuration tests fill a
 * FrontEndConfiguration, Write it, read it back through the file constructor and compare fields;
 * UpdateSupportedProducts is called before Products are compared. The calibration tests share the
 * object built by Calibration(), which has one path from Tx1 to Port2 with two loss points, and
 * write it with a cal date and a due date. The SetCalibrationInfo tests require that a refused
 * update throws ArgumentException and leaves the file byte-for-byte unchanged, with no extra file
 * beside it.
 */
using Gardezo.BpimCore.FrontEnd;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace BpimCore.Tests;

public class FrontEndFileTests
{
    [Fact]
    public void ConfigurationXmlRoundTrips()
    {
        using var folder = new TempFolder();
        var config = new FrontEndConfiguration { ModelID = 7, CustomOption = 2, Model = "BPIM-1800-FE", TxPowerRange_dBm = new Range(20, 46) };
        var rx = new FrontEndConfiguration.RxBand { FrequencyRange_kHz = new Range(1710000, 1785000), Switch = RxSwitch.Switch1 };
        rx.Ports.AddRange(new[] { FrontPort.Port1, FrontPort.Port2 });
        config.RxBands.Add("1800", rx);
        config.RxBands.Add("Plain", new FrontEndConfiguration.RxBand { FrequencyRange_kHz = new Range(1900000, 1910000) });
        var tx = new FrontEndConfiguration.TxBand();
        tx.FrequencyRange_kHz[TransmitterID.Tx1] = new Range(1805000, 1880000);
        tx.FrequencyRange_kHz[TransmitterID.Tx2] = new Range(1805000, 1880000);
        tx.Ports.Add(FrontPort.Port1);
        config.TxBands.Add("1800", tx);
        config.UpdateSupportedProducts();
        string file = Path.Combine(folder.Path, "fe.xml");

        config.Write(file);
        var read = new FrontEndConfiguration(file);

        // A tuple compares the three identity fields in a single assertion.
        Assert.Equal((7, 2, "BPIM-1800-FE"), (read.ModelID, read.CustomOption, read.Model));
        Assert.Equal(46, read.TxPowerRange_dBm.End);
        Assert.Equal(new[] { FrontPort.Port1, FrontPort.Port2 }, read.RxBands["1800"].Ports);
        Assert.Equal(RxSwitch.Switch1, read.RxBands["1800"].Switch);
        Assert.Equal(RxSwitch.Unspecified, read.RxBands["Plain"].Switch);
        Assert.Equal(1785000, read.RxBands["1800"].FrequencyRange_kHz.End);
        Assert.Equal(1880000, read.TxBands["1800"].FrequencyRange_kHz[TransmitterID.Tx2].End);
        // IM3L must be derived from the 1800 Tx band (1805000-1880000 kHz) together with the Rx
        // band (1710000-1785000 kHz).
        Assert.Contains(Product.ByName("IM3L"), read.Products);
        Assert.Equal(config.Products, read.Products);
    }

    [Fact]
    public void ConfigurationWithOneTransmitterRangeInATxBandWritesAndReadsBack()
    {
        using var folder = new TempFolder();
        // Only Tx1 gets a range in the Tx band; no Tx2 entry is ever added.
        var config = new FrontEndConfiguration { TxPowerRange_dBm = new Range(20, 46) };
        var tx = new FrontEndConfiguration.TxBand();
        tx.FrequencyRange_kHz[TransmitterID.Tx1] = new Range(1805000, 1880000);
        config.TxBands.Add("1800", tx);
        string file = Path.Combine(folder.Path, "fe.xml");

        config.Write(file);
        var read = new FrontEndConfiguration(file);

        Assert.Equal(1880000, read.TxBands["1800"].FrequencyRange_kHz[TransmitterID.Tx1].End);
        // After reading back, the dictionary has no Tx2 key at all, rather than a Tx2 entry
        // holding a default range.
        Assert.False(read.TxBands["1800"].FrequencyRange_kHz.ContainsKey(TransmitterID.Tx2));
    }

    [Fact]
    public void SupportedProductsComeFromTxBandsThatHoldOneTransmitterRangeEach()
    {
        var config = new FrontEndConfiguration();
        config.RxBands.Add("1800", new FrontEndConfiguration.RxBand { FrequencyRange_kHz = new Range(1710000, 1785000) });
        var f1 = new FrontEndConfiguration.TxBand();
        f1.FrequencyRange_kHz[TransmitterID.Tx1] = new Range(1805000, 1880000);
        config.TxBands.Add("F1", f1);
        var f2 = new FrontEndConfiguration.TxBand();
        f2.FrequencyRange_kHz[TransmitterID.Tx2] = new Range(1805000, 1880000);
        config.TxBands.Add("F2", f2);

        config.UpdateSupportedProducts();

        Assert.Contains(Product.ByName("IM3L"), config.Products);
    }

    /// <summary>
    /// Shared fixture: loss is 0.5 dB at 1805000 kHz and 0.75 dB at 1880000 kHz in band "1800", on
    /// the path from back port Tx1 to front port Port2.
    /// </summary>
    private static FrontEndCalibration Calibration()
    {
        var cal = new FrontEndCalibration { SerialNumber = "FE1234", Model = "BPIM-1800-FE", OptionD = true, Operator = "op" };
        var path = new FrontEndLosses.PathData();
        var band = new FrontEndLosses.BandData();
        band.SetLoss(1805000, 0.5);
        band.SetLoss(1880000, 0.75);
        path.Bands.Add("1800", band);
        cal.Data.Add(new FrontEndCalibration.Path(BackPort.Tx1, FrontPort.Port2), path);
        return cal;
    }

    [Fact]
    public void CalibrationXmlRoundTrips()
    {
        using var folder = new TempFolder();
        string file = Path.Combine(folder.Path, "FE1234.xml");
        var calDate = new DateTime(2019, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var dueDate = new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        Calibration().Write(file, null, calDate, dueDate);
        var read = new FrontEndCalibration(file);

        // OptionF is never set in Calibration(), so it reads back false.
        Assert.Equal(("FE1234", "BPIM-1800-FE", true, false), (read.SerialNumber, read.Model, read.OptionD, read.OptionF));
        // Both dates are converted to UTC before comparing, because the file may hold them in
        // another kind.
        Assert.Equal(calDate, read.CalDate.Value.ToUniversalTime());
        Assert.Equal(dueDate, read.DueDate.ToUniversalTime());
        var loss = read.Data[new FrontEndCalibration.Path(BackPort.Tx1, FrontPort.Port2)];
        // 1880000 kHz is one of the stored points, so the loss comes back exactly as 0.75 dB.
        Assert.Equal(0.75, loss.GetLoss_dB(1880000));
        // CalFile records the path the calibration was read from.
        Assert.Equal(file, read.CalFile);
        // Due before the signature cutoff: unsigned calibrations of older units still load.
        Assert.True(read.SignatureIsValid);
    }

    [Fact]
    public void CalibrationInfoWithUnspecifiedDatesIsRefusedAndTheFileKept()
    {
        using var folder = new TempFolder();
        string file = Path.Combine(folder.Path, "FE1234.xml");
        Calibration().Write(file, null, new DateTime(2019, 5, 1, 12, 0, 0, DateTimeKind.Utc), new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc));
        string written = File.ReadAllText(file);
        var read = new FrontEndCalibration(file);

        // Both dates are built without a DateTimeKind, so their Kind is Unspecified, and the
        // update is refused before anything is written.
        Assert.Throws<ArgumentException>(() => read.SetCalibrationInfo(new DateTime(2019, 6, 1), new DateTime(2020, 6, 1), null, null, null));
        Assert.Equal(written, File.ReadAllText(file));
        // A single file in the folder means no side file was left behind by the refused update.
        Assert.Single(Directory.GetFiles(folder.Path));
    }

    [Fact]
    public void CalibrationWithUnverifiableSignatureIsRefused()
    {
        using var folder = new TempFolder();
        string file = Path.Combine(folder.Path, "FE1234.xml");
        // Base64 text of 128 bytes, which the test expects to fail signature verification.
        string forged = Convert.ToBase64String(new byte[128]);
        var calDate = DateTime.UtcNow.AddDays(-1);
        // The due date lies a year ahead, unlike the older due date in CalibrationXmlRoundTrips,
        // so the signature is checked and SignatureIsValid is false.
        var dueDate = DateTime.UtcNow.AddYears(1);
        var cal = Calibration();
        cal.Signature = forged;
        cal.Write(file, null, calDate, dueDate);
        string written = File.ReadAllText(file);

        var read = new FrontEndCalibration(file);
        Assert.False(read.SignatureIsValid);

        // The same unverifiable signature passed to SetCalibrationInfo is refused, and the message
        // names the signature as the cause.
        var ex = Assert.Throws<ArgumentException>(() => read.SetCalibrationInfo(calDate, dueDate, forged, null, null));
        Assert.Contains("signature", ex.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(written, File.ReadAllText(file));
        Assert.Single(Directory.GetFiles(folder.Path));
    }
}
