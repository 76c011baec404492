/*
 * Tests loading and saving characterisation configurations, and planning sweeps from them. Loading
 * a nested XML returns only the leaf configurations. Each leaf inherits unset settings from its
 * ancestors, replaces bands by name, and keeps only points whose product order is listed. The
 * sweep builders match each configuration band against a transceiver's Tx and Rx bands on each
 * front port, for factory, field, analyser-bandpass and RTF-bandpass plans.
 */
using System.Text;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using Range = Gardezo.Platform.Range;
using Sweep = Gardezo.PimPalClient.Sweep;

namespace PimPal.Tests;

public class ConfigurationAndSweepTests
{
    /// <summary>
    /// Root has bands A and B and order 3. Child overrides SamplesPerPoint and band B. Mid adds
    /// orders 3 and 5 and holds the leaf Grandchild.
    /// </summary>
    private const string NestedXml = """
        <CharacterisationConfiguration Name="Root">
          <ProductOrders><Order>3</Order></ProductOrders>
          <SamplesPerPoint>5</SamplesPerPoint>
          <VelocityFactor>0.8</VelocityFactor>
          <Bands>
            <Band Name="A"><Points>
              <Point Tx1Frequency_kHz="935000" Tx2Frequency_kHz="960000" Product="IM3L" />
              <Point Tx1Frequency_kHz="935000" Tx2Frequency_kHz="960000" Product="IM5L" />
            </Points></Band>
            <Band Name="B"><Points><Point Tx1Frequency_kHz="1805000" Tx2Frequency_kHz="1880000" Product="IM3L" /></Points></Band>
          </Bands>
          <CharacterisationConfiguration Name="Child">
            <SamplesPerPoint>7</SamplesPerPoint>
            <Bands><Band Name="B"><Points><Point Tx1Frequency_kHz="1810000" Tx2Frequency_kHz="1870000" Product="IM3H" /></Points></Band></Bands>
          </CharacterisationConfiguration>
          <CharacterisationConfiguration Name="Mid">
            <ProductOrders><Order>3</Order><Order>5</Order></ProductOrders>
            <CharacterisationConfiguration Name="Grandchild" />
          </CharacterisationConfiguration>
        </CharacterisationConfiguration>
        """;

    [Fact]
    public void Load_LeavesInheritSettingsAndBandsByName_AndPointsAreFilteredByOrder()
    {
        var configs = CharacterisationConfiguration.Load(new MemoryStream(Encoding.UTF8.GetBytes(NestedXml))).ToList();

        // Root and Mid have children, so only the leaves come back.
        Assert.Equal(new[] { "Child", "Grandchild" }, configs.Select(c => c.Name));

        var child = configs[0];
        Assert.Equal(7, child.SamplesPerPoint);
        // Child sets no VelocityFactor, so 0.8 is taken from Root.
        Assert.Equal(0.8, child.VelocityFactor);
        Assert.Equal(new[] { 3 }, child.ProductOrders);
        // Band B is replaced whole by Child's single IM3H point, not merged with Root's.
        Assert.Equal(new[] { "IM3H" }, child.Bands!.Single(b => b.Name == "B").Points!.Select(p => p.Product));
        // Band A comes from Root, but its IM5L point is dropped because Child inherits only order
        // 3.
        Assert.Equal(new[] { "IM3L" }, child.Bands!.Single(b => b.Name == "A").Points!.Select(p => p.Product));

        var grandchild = configs[1];
        Assert.Equal(5, grandchild.SamplesPerPoint);
        // Grandchild takes orders 3 and 5 from Mid, so IM5L stays; its SamplesPerPoint of 5 comes
        // from Root, not from its aunt Child.
        Assert.Equal(new[] { 3, 5 }, grandchild.ProductOrders);
        Assert.Equal(new[] { "IM3L", "IM5L" }, grandchild.Bands!.Single(b => b.Name == "A").Points!.Select(p => p.Product));
        // Worked example for IM3L: 2 × 935000 − 960000 = 910000 kHz.
        Assert.Equal(910000, grandchild.Bands![0].Points![0].RxFrequency_kHz);
    }

    [Fact]
    public void Save_ThenLoad_RoundTripsOneConfiguration()
    {
        var config = new CharacterisationConfiguration
        {
            Name = "Saved", ProductOrders = new() { 3 }, SamplesPerPoint = 4, AnalyserBandpassSweepEnabled = true,
            Bands = new() { new() { Name = "A", Points = new() { new() { Tx1Frequency_kHz = 935000, Tx2Frequency_kHz = 960000, Product = "IM3L" } } } },
        };
        var stream = new MemoryStream();
        config.Save(stream);
        // Rewound so Load reads from the start of what Save wrote.
        stream.Position = 0;

        var loaded = Assert.Single(CharacterisationConfiguration.Load(stream));

        Assert.Equal("Saved", loaded.Name);
        Assert.Equal(4, loaded.SamplesPerPoint);
        Assert.True(loaded.AnalyserBandpassSweepEnabled);
        Assert.Equal(960000, Assert.Single(Assert.Single(loaded.Bands!).Points!).Tx2Frequency_kHz);
    }

    /// <summary>
    /// Rx bands "900x" and "900" cover the same range, but "900x" is on Port1 only. Tx "1800" and
    /// Rx "1700" are also Port1 only.
    /// </summary>
    private static Transceiver MakeTransceiver() => new()
    {
        TxBands = new()
        {
            ["900"] = new() { FrequencyRange1_kHz = new Range(925000, 960000), FrequencyRange2_kHz = new Range(925000, 960000), Ports = new() { FrontPort.Port1, FrontPort.Port2 } },
            ["1800"] = new() { FrequencyRange1_kHz = new Range(1805000, 1880000), FrequencyRange2_kHz = new Range(1805000, 1880000), Ports = new() { FrontPort.Port1 } },
        },
        RxBands = new()
        {
            ["900x"] = new() { FrequencyRange_kHz = new Range(880000, 915000), Ports = new() { FrontPort.Port1 } },
            ["900"] = new() { FrequencyRange_kHz = new Range(880000, 915000), Ports = new() { FrontPort.Port1, FrontPort.Port2 } },
            ["1700"] = new() { FrequencyRange_kHz = new Range(1710000, 1785000), Ports = new() { FrontPort.Port1 } },
        },
    };

    /// <summary>
    /// Band Z, at 2600000 to 2650000 kHz, fits no transceiver Tx band, so no sweep plan below
    /// includes it.
    /// </summary>
    private static CharacterisationConfiguration MakeConfiguration() => new()
    {
        ProductOrders = new() { 3 },
        Bands = new()
        {
            new() { Name = "A", Points = new() { new() { Tx1Frequency_kHz = 935000, Tx2Frequency_kHz = 960000, Product = "IM3L" } } },
            new() { Name = "B", Points = new() { new() { Tx1Frequency_kHz = 1805000, Tx2Frequency_kHz = 1880000, Product = "IM3L" } } },
            new() { Name = "Z", Points = new() { new() { Tx1Frequency_kHz = 2600000, Tx2Frequency_kHz = 2650000, Product = "IM3L" } } },
        },
    };

    [Fact]
    public void FactorySweeps_SweepEachFittingBandOnceOnFirstMatchingPort()
    {
        var sweeps = Sweep.GetFactorySweeps(MakeConfiguration(), MakeTransceiver());

        // Band A also fits Port2, yet factory sweeps appear only under Port1: each band is swept
        // once, on its first matching port.
        var port1 = Assert.Single(sweeps).Value;
        Assert.Equal(new[] { "A", "B" }, port1.Select(s => s.PimPalBand));
        // Band A's IM3L falls at 910000 kHz, inside 880000 to 915000, which both "900" and "900x"
        // cover; the factory plan uses "900x".
        Assert.Equal(("900", "900", "900x"), (port1[0].Tx1Band, port1[0].Tx2Band, port1[0].RxBand));
        // Band B: 2 × 1805000 − 1880000 = 1730000 kHz, which lies in the "1700" Rx band.
        Assert.Equal(("1800", "1800", "1700"), (port1[1].Tx1Band, port1[1].Tx2Band, port1[1].RxBand));
        // Factory sweeps name no product.
        Assert.All(port1, s => Assert.Null(s.Product));
    }

    [Fact]
    public void FieldSweeps_CoverEveryPort_AndPreferMatchingBandKeys()
    {
        var sweeps = Sweep.GetFieldSweeps(MakeConfiguration(), MakeTransceiver());

        Assert.Equal(new[] { "A", "B" }, sweeps[FrontPort.Port1].Select(s => s.PimPalBand));
        // With two Rx bands that fit, the field plan takes "900", whose key matches the Tx band's.
        Assert.Equal("900", sweeps[FrontPort.Port1][0].RxBand);
        // Port2 has only the 900 bands, so band B cannot be swept there.
        Assert.Equal(new[] { "A" }, sweeps[FrontPort.Port2].Select(s => s.PimPalBand));
    }

    [Fact]
    public void BandpassSweeps_PickOnePerRxBandOrPerProductOrder()
    {
        var analyser = Sweep.GetAnalyserBandpassSweeps(MakeConfiguration(), MakeTransceiver());
        var rtf = Sweep.GetRtfBandpassSweeps(MakeConfiguration(), MakeTransceiver());

        // One analyser sweep per Rx band used: band A via "900" and band B via "1700".
        Assert.Equal(new[] { ("A", "900", "IM3L"), ("B", "1700", "IM3L") }, analyser[FrontPort.Port1].Select(s => (s.PimPalBand, s.RxBand, s.Product)));
        // One RTF sweep per product order; with only order 3, each port gets one sweep, taken from
        // band A.
        var single = Assert.Single(rtf[FrontPort.Port1]);
        Assert.Equal(("A", "IM3L"), (single.PimPalBand, single.Product));
        Assert.Equal("A", Assert.Single(rtf[FrontPort.Port2]).PimPalBand);
    }
}
