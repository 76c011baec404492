/*
 * Checks that a front-end calibration written while the current culture uses a decimal comma reads
 * back with the same losses. Each of three back ports gets one DCS1800 point of 0.25 dB at 1805500
 * kHz on Port1. The INI is written under de-DE and read under the original culture.
 */
using System.Globalization;
using Gardezo.BPIM.FrontEnd;
using Gardezo.Platform.Pim;

namespace OlderBpim.Tests;

/// <summary>
/// The older BPIM's front-end calibration in the legacy INI format.
/// </summary>
public class FrontEndCalibrationTests
{
    [Fact]
    public void An_INI_written_under_a_comma_decimal_culture_reads_back_its_losses()
    {
        var configuration = new FrontEndConfiguration();
        // ReadINI is handed this configuration, which declares the DCS1800 band on Port1 for both
        // transmit and receive.
        configuration.TxBands["DCS1800"] = new FrontEndConfiguration.TxBand { Ports = [FrontPort.Port1] };
        configuration.RxBands["DCS1800"] = new FrontEndConfiguration.RxBand { Ports = [FrontPort.Port1] };
        var calibration = new FrontEndCalibration { SerialNumber = "FE7", Operator = "op" };
        foreach (var backPort in new[] { BackPort.Reverse, BackPort.Forward, BackPort.Aux })
        {
            var band = new FrontEndLosses.BandData();
            band.SetLoss(1805500, 0.25);
            var path = new FrontEndLosses.PathData();
            path.Bands.Add("DCS1800", band);
            calibration.Data.Add(new FrontEndCalibration.Path(backPort, FrontPort.Port1), path);
        }
        string file = Path.GetTempFileName();
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            calibration.WriteINI(file, null);
            // Restored before reading so that only the writer sees the comma culture; the finally
            // block restores it again if WriteINI throws.
            CultureInfo.CurrentCulture = culture;

            var read = new FrontEndCalibration();
            read.ReadINI(file, configuration);
            foreach (var backPort in new[] { BackPort.Reverse, BackPort.Forward, BackPort.Aux })
            {
                var band = read.Data[new FrontEndCalibration.Path(backPort, FrontPort.Port1)].Bands["DCS1800"];
                Assert.Equal((1805500.0, 0.25), (band.Frequencies_kHz.Single(), band.Losses_dB.Single()));
            }
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            File.Delete(file);
        }
    }
}
