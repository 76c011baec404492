/*
 * Tests XML persistence of PimPal results and two mappings over result enums. A mixed
 * ResultCollection is saved and loaded, and a single result is round-tripped through a file.
 * Verification result flags must map to the union of their instruction steps, and sweep types must
 * map to PIM standard types.
 */
using Gardezo.PimPalClient;

namespace PimPal.Tests;

public class ResultTests
{
    [Fact]
    public void ResultCollection_XmlRoundTrip_KeepsEachTypeAndItsPoints()
    {
        var time = new DateTime(2025, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        var pim = new StandardPimResult
        {
            Created = time, SerialNumber = "SN1", Band = "900",
            Analyser = new Analyser { Model = "iBA-A", Port = "Low Band" },
            Dut = new Dut { SerialNumber = "DUT1" },
            Points = new()
            {
                new() { Tx1Frequency_kHz = 935000, Tx2Frequency_kHz = 960000, Product = "IM3L",
                        PowerLevels = new() { new() { TxPowerSetpoint_dBm = 43, Samples = new() { new() { Time = time, RxPower_dBm = -120.5 } } } } },
            },
        };
        var noise = new NoiseFloorResult { SerialNumber = "SN1", Points = new() { new() { Time = time, RxPower_dBm = -130 } } };
        var residual = new ResidualPimResult { SerialNumber = "SN1", TxPowerSetpoint_dBm = 40, Points = new() };
        // Added as StandardPim, ResidualPim, NoiseFloor, but the check below expects NoiseFloor,
        // ResidualPim, StandardPim, so AllResults does not keep insertion order.
        var collection = new ResultCollection(new Result[] { pim, residual, noise });

        var stream = new MemoryStream();
        collection.Save(stream);
        stream.Position = 0;
        var loaded = ResultCollection.Load(stream);

        Assert.Equal(new[] { SweepType.NoiseFloor, SweepType.ResidualPim, SweepType.StandardPim }, loaded.AllResults.Select(r => r.SweepType));
        var loadedPim = Assert.Single(loaded.StandardPimResults);
        // The UTC creation time must survive the XML round trip unchanged.
        Assert.Equal(time, loadedPim.Created);
        Assert.Equal("iBA-A", loadedPim.Analyser.Model);
        Assert.Equal("DUT1", loadedPim.Dut.SerialNumber);
        var point = Assert.Single(loadedPim.Points);
        Assert.Equal("IM3L", point.Product);
        Assert.Equal(-120.5, Assert.Single(Assert.Single(point.PowerLevels).Samples).RxPower_dBm);
        Assert.Equal(-130, Assert.Single(Assert.Single(loaded.NoiseFloorResults).Points).RxPower_dBm);
        Assert.Equal(40, Assert.Single(loaded.ResidualPimResults).TxPowerSetpoint_dBm);
        // A type with no entries loads as an empty sequence, not null.
        Assert.Empty(loaded.DtfResults);
    }

    [Fact]
    public void StandardPimResult_FileRoundTrip()
    {
        // A new GUID gives each run its own file name; the finally block deletes it even if an
        // assertion fails.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        try
        {
            new StandardPimResult { SerialNumber = "SN2", Points = new() }.Save(file);
            Assert.Equal("SN2", StandardPimResult.Load(file).SerialNumber);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void GetInstructionSteps_CombinesStepsOfEveryErrorFlag()
    {
        Assert.Equal(InstructionSteps.None, Verification.GetInstructionSteps(VerificationResultCode.Success));
        // PaymentFailure, like Success, maps to no steps.
        Assert.Equal(InstructionSteps.None, Verification.GetInstructionSteps(VerificationResultCode.PaymentFailure));
        // Two error flags together give the union of the steps each flag calls for.
        Assert.Equal(InstructionSteps.PowerCycle | InstructionSteps.RunSpectrumMonitor,
            Verification.GetInstructionSteps(VerificationResultCode.AccuracyError | VerificationResultCode.NoiseFloorError));
        Assert.Equal(InstructionSteps.RunSpectrumMonitor | InstructionSteps.CleanConnectors,
            Verification.GetInstructionSteps(VerificationResultCode.ResidualError));
    }

    [Fact]
    public void ToPimStandardType_OnlyResidualUsesLoad()
    {
        // Only ResidualPim maps to Load; StandardPim maps to Source.
        Assert.Equal(PimStandardType.Load, SweepType.ResidualPim.ToPimStandardType());
        Assert.Equal(PimStandardType.Source, SweepType.StandardPim.ToPimStandardType());
    }
}
