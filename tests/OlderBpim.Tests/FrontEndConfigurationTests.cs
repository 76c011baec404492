/*
 * Writes a front-end configuration to a temporary file, reads it back through the file
 * constructor, and checks that the band's Tx1 range end survives.
 */
using Gardezo.BPIM.FrontEnd;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace OlderBpim.Tests;

/// <summary>
/// The older BPIM's front-end configuration XML.
/// </summary>
public class FrontEndConfigurationTests
{
    [Fact]
    public void A_Tx_band_with_one_transmitter_range_is_written_and_read_back()
    {
        var configuration = new FrontEndConfiguration { TxPowerRange_dBm = new Range(20, 46) };
        var band = new FrontEndConfiguration.TxBand();
        band.FrequencyRange_kHz[TransmitterID.Tx1] = new Range(1805000, 1880000);
        configuration.TxBands["DCS1800"] = band;
        string file = Path.GetTempFileName();
        try
        {
            configuration.Write(file);
            var read = new FrontEndConfiguration(file);

            Assert.Equal(1880000, read.TxBands["DCS1800"].FrequencyRange_kHz[TransmitterID.Tx1].End);
            // Only Tx1 was given a range, so reading the file must not add an entry for Tx2.
            Assert.False(read.TxBands["DCS1800"].FrequencyRange_kHz.ContainsKey(TransmitterID.Tx2));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
