/*
 * Unit tests for the Gardezo.Platform library: unit conversion, intermodulation products and PIM
 * sweeps, step-grid ranges, plot and CSV round trips, power integration, Touchstone reading,
 * calibration maths, observable collections, serialisation and simulated streams. Several tests
 * run the same case against the like-named types of a second Platform namespace and expect the
 * same results. Each test builds its own inputs. File tests write into fresh temporary folders.
 * Stream tests use a new Guid host name, so no two tests share a simulated host.
 */
using System.Text;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.Csv;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Protoman;
using Gardezo.Platform.Units;
using Range = Gardezo.Platform.Range;

namespace Platform.Tests;

public class UnitsAndPimTests
{
    [Fact]
    public void ConvertsBetweenUnitsOfOneCategory()
    {
        // Convert takes the target unit first, so 1 MHz expressed in kHz gives 1000.
        Assert.Equal(1000.0, Units.Convert(Unit.kHz, 1.0, Unit.MHz), 6);
        // 1 mW is 10·log10(1) = 0 dBm. A frequency unit cannot become a power unit, so CanConvert
        // is false across categories.
        Assert.Equal(0.0, Units.Convert(Unit.dBm, 1.0, Unit.mW), 6);
        Assert.False(Units.CanConvert(Unit.Hz, Unit.dBm));
    }

    [Fact]
    public void ProductGivesReceiveFrequencyOfIntermodulation()
    {
        var im3l = Product.ByName("IM3L");
        // IM3L is 2·F1 − F2 with F1 the lower tone: 2·935000 − 960000 = 910000 kHz.
        Assert.Equal(910000, im3l.GetRxFrequency_kHz(935000, 960000));
        // IM formulas swap the tones so that the low product stays below the pair.
        Assert.Equal(910000, im3l.GetRxFrequency_kHz(960000, 935000));
        Assert.Equal(ProductSide.Low, im3l.Side);
        // ByOrderAndSide must return the very instance that ByName gives, since Assert.Same
        // compares references.
        Assert.Equal(ProductType.F1H, Product.ByName("F1H2").Type);
        Assert.Same(Product.ByName("IM5H"), Product.ByOrderAndSide(5, ProductSide.High));
    }

    [Fact]
    public void RangeContainsValuesOnItsStepGrid()
    {
        // Start 0, end 1, step 0.1. The value 0.3 is three steps from the start and lies on the
        // grid, while 0.35 falls between steps, so Contains rejects it although it is inside the
        // bounds.
        var range = new Range(0, 1, 0.1);
        Assert.True(range.Contains(0.3));
        Assert.False(range.Contains(0.35));
    }

    [Fact]
    public void SweepGeneratorFindsSweepsInsideTheReceiveBand()
    {
        // IM3L from two Tx ranges of 925-960 MHz into an 880-915 MHz Rx band, all in kHz. The rx
        // range returned must stay inside that band.
        var (validity, rxRange, sweeps) = PimSweepGenerator.GenerateSweeps(Product.ByName("IM3L"),
            new Range(925000, 960000), new Range(925000, 960000), new Range(880000, 915000), 100, 100, 10);
        Assert.True(validity.HasFlag(PimSweepValidity.Valid));
        Assert.NotEmpty(sweeps);
        Assert.True(rxRange.Start >= 880000 && rxRange.End <= 915000);
    }

    [Fact]
    public void FixedToneSweepsBuildAndAGuardBandCollisionEnds()
    {
        // Tx2 does not move an F1H2 product, so a Tx2 sweep is a single fixed point.
        var f1h2 = new Measurement(Product.ByName("F1H2"), FrontPort.Port1, FrontPort.Port1, RxSwitch.None);
        // F1H2 depends only on Tx1 at 930000 kHz, so the rx range collapses to 2·930000 = 1860000
        // kHz whatever the Tx2 range is.
        var byRx = new PimSweep(TransmitterID.Tx2, f1h2, 100, 930000, new Range(1860000, 1900000), 200);
        Assert.Equal(1860000, byRx.RxRange_kHz.End);

        var byTx = new PimSweep(TransmitterID.Tx2, f1h2, 100, 930000, new Range(930100, 960000), 200, null);
        // AvoidTxCollisions runs on a worker task so that a call which does not return fails after
        // ten seconds rather than stalling the run. The call must end with a TxRangeException.
        var collision = Task.Run(() => Record.Exception(() => byTx.AvoidTxCollisions(200)));
        Assert.True(collision.Wait(TimeSpan.FromSeconds(10)), "AvoidTxCollisions did not return");
        Assert.IsType<PimSweep.TxRangeException>(collision.Result);
    }

    [Fact]
    public void AvoidingACollisionKeepsTheRxRangeAscending()
    {
        // IM3L with Tx2 swept maps the tx range onto the rx range in reverse.
        var sweep = new PimSweep(TransmitterID.Tx2, new Measurement(Product.ByName("IM3L"), FrontPort.Port1, FrontPort.Port1, RxSwitch.None),
            100, 930000, new Range(930000, 960000), 200, null);
        // Tx2 starts on the fixed 930000 kHz tone, and a 200 kHz guard moves its start to 930200.
        // IM3L = 2·930000 − F2 then runs from 2·930000 − 960000 = 900000 up to 2·930000 − 930200 =
        // 929800, so Start must hold the lower value.
        sweep.AvoidTxCollisions(200);
        Assert.Equal(930200, sweep.TxRange_kHz.Start);
        Assert.Equal(900000, sweep.RxRange_kHz.Start);
        Assert.Equal(929800, sweep.RxRange_kHz.End);
    }
}

public class PlotAndFileTests
{
    [Fact]
    public void PlotDataRoundTripsThroughGroupedCsv()
    {
        // Two return-loss points, -20 dB at 1000 kHz and -25 dB at 2000 kHz. The same list is
        // passed for both point sets of the trace.
        var points = new SortedList<double, ComplexNumber> { { 1000, new ComplexNumber(-20, 0) }, { 2000, new ComplexNumber(-25, 0) } };
        var plot = new PlotData();
        plot.Traces.Add(new Trace(new TraceData(MeasurementType.ReturnLoss, Unit.kHz, Unit.dB, points, points, true, true), new List<Marker>(), new List<PowerMeasurement>()));
        // ToCsv followed by FromCsv must give back one trace with the same frequency keys and
        // values.
        var back = PlotData.FromCsv(plot.ToCsv());
        Assert.Single(back.Traces);
        Assert.Equal(new[] { 1000.0, 2000.0 }, back.Traces[0].Data.Points.Keys);
        Assert.Equal(-25, back.Traces[0].Data.Points[2000].Real, 6);
    }

    [Fact]
    public void CsvTableHeadingsWithBracesAreWrittenAsTheyAre()
    {
        var table = new CsvTable { Name = "Data" };
        table.Columns.AddRange(new[] { "Frequency {kHz}", "Level {dBm}" });
        table.Data.Add(new[] { "1800", "-110" });
        var group = new CsvGroup();
        group.Items.Add(table);
        // The code serialises one group holding the table, deserialises it, and takes the first
        // item of the first group. The braced headings must come back unchanged.
        var back = (CsvTable)CsvUtils.Deserialize(CsvUtils.Serialize(new List<CsvGroup> { group }))[0].Items[0];
        Assert.Equal(table.Columns, back.Columns);
    }

    [Fact]
    public void ModulatedPowerOfASweepStartingInsideTheRangeIntegratesFromItsFirstPoint()
    {
        // Flat -30 dBm from 150 to 200 kHz inside 100..200 kHz: 0.001 mW x 50 kHz, over a 1 kHz IF bandwidth.
        var expected = 10 * Math.Log10(0.05) + 2.34;
        // The 250 kHz point lies beyond the 100..200 kHz range, and the range starts below the
        // first point, so only 150..200 kHz is integrated.
        var points = new[] { new PointD(150, -30), new PointD(200, -30), new PointD(250, -30) };
        var result = new PowerMeasurementResult(new PowerMeasurement("p", new Range(100, 200)) { Type = PowerMeasurementType.Modulated });
        result.Update(points, Unit.kHz, Unit.dBm, 1, 1);
        Assert.Equal(expected, result.Power_dBm, 6);
        // The same points run through the other Platform namespace's PowerMeasurementResult must
        // give the same power.
        var older = new Mirotix.Platform.PowerMeasurementResult(new Mirotix.Platform.PowerMeasurement("p", new Mirotix.Platform.Range(100, 200)) { Type = Mirotix.Platform.PowerMeasurementType.Modulated });
        older.Update(points, Mirotix.Platform.Units.Unit.kHz, Mirotix.Platform.Units.Unit.dBm, 1, 1);
        Assert.Equal(expected, older.Power_dBm, 6);
    }

    [Fact]
    public void TouchstoneReadsOnePortRealImaginaryData()
    {
        var text = "! cal kit\n# MHZ S RI R 50\n100 0.5 -0.5\n200 0.25 0\n";
        var file = new TouchstoneFile();
        // The option line sets MHz, S-parameters, real/imaginary pairs and a 50 ohm reference. The
        // comment line is skipped, which leaves two points.
        file.Read("open.s1p", new MemoryStream(Encoding.ASCII.GetBytes(text)));
        Assert.Equal(2, file.Data.Count);
        Assert.Equal(0.5, file.Data.Values[0].Real, 9);
        Assert.Equal(-0.5, file.Data.Values[0].Imag, 9);
        // Under an .s2p name the reader expects two-port lines, which this one-port text does not
        // give, so Read throws.
        Assert.Throws<TouchstoneFileException>(() => new TouchstoneFile().Read("open.s2p", new MemoryStream(Encoding.ASCII.GetBytes(text))));
    }

    [Fact]
    public void GZipCompressesAFileThatStreamsBack()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var src = Path.Combine(dir, "a.txt");
        File.WriteAllText(src, string.Concat(Enumerable.Repeat("PIM ", 1000)));
        new GZip().Compress(src, src + ".gz");
        // The file is decompressed with the framework's GZipStream, so the output must be standard
        // gzip.
        using var gz = new System.IO.Compression.GZipStream(File.OpenRead(src + ".gz"), System.IO.Compression.CompressionMode.Decompress);
        Assert.Equal(File.ReadAllText(src), new StreamReader(gz).ReadToEnd());
    }
}

public class CalibrationTests
{
    [Fact]
    public void OslConstantsCorrectAMeasuredReflection()
    {
        // An ideal kit (open 1, short -1, load 0) measured through a known error box.
        var ideal = new Dictionary<OslStandard, ComplexNumber> { [OslStandard.Open] = new(1, 0), [OslStandard.Short] = new(-1, 0), [OslStandard.Load] = new(0, 0) };
        // The error box maps a true reflection g to 0.1+0.05j + 0.9·g / (1 − 0.05·g). Three
        // standards give three equations for its three unknown terms.
        ComplexNumber Measure(ComplexNumber g) => new ComplexNumber(0.1, 0.05) + new ComplexNumber(0.9, 0) * g / (new ComplexNumber(1, 0) - new ComplexNumber(0.05, 0) * g);
        var measured = ideal.ToDictionary(kv => kv.Key, kv => Measure(kv.Value));
        // CalculateConstants solves those equations from the ideal and measured kit values.
        // GetReflectionCoefficient then inverts the error box, so the measured DUT must come back
        // as 0.3 − 0.2j.
        var constants = RefCalUtilities.CalculateConstants(ideal, measured);
        var dut = new ComplexNumber(0.3, -0.2);
        var corrected = RefCalUtilities.GetReflectionCoefficient(constants, Measure(dut));
        Assert.Equal(0.3, corrected.Real, 6);
        Assert.Equal(-0.2, corrected.Imag, 6);
    }

    [Fact]
    public void CalibrationTableOfTwoFrequenciesInterpolatesLinearly()
    {
        var c1 = new RefCalConstants(new ComplexNumber(0, 0), new ComplexNumber(1, 0), new ComplexNumber(0, 0));
        var c2 = new RefCalConstants(new ComplexNumber(0.2, 0), new ComplexNumber(0.8, 0), new ComplexNumber(0.1, 0));
        // 1500 is halfway between 1000 and 2000, so each term is the mean of its neighbours: A =
        // (0+0.2)/2 = 0.1, B = (1+0.8)/2 = 0.9, C = (0+0.1)/2 = 0.05.
        var mid = RefCalUtilities.Interpolate(1500, new List<double> { 1000, 2000 }, new List<RefCalConstants> { c1, c2 });
        Assert.Equal(0.1, mid.A.Real, 9);
        Assert.Equal(0.9, mid.B.Real, 9);
        Assert.Equal(0.05, mid.C.Real, 9);
    }

    [Theory]
    [InlineData("RFS SCF12-50", 1250000, 1400000, 1500000)]
    [InlineData("Trilogy AT012J50", 1500000, 1700000, 1920000)]
    [InlineData("Trilogy AT078J50", 50000, 88000, 100000)]
    public void CableLossBetweenTwoRowsLiesBetweenTheirLosses(string id, double below_kHz, double freq_kHz, double above_kHz)
    {
        // Each case picks a cable from the built-in list and a frequency between two others.
        // InRange needs the loss at freq_kHz to lie between the losses at the lower and upper
        // frequencies.
        var cable = CableSpecification.All.First(c => c.Id == id);
        Assert.InRange(cable.CalculateAttenuation(freq_kHz), cable.CalculateAttenuation(below_kHz), cable.CalculateAttenuation(above_kHz));
    }

    [Fact]
    public void Adf4350DecodesRegisterFields()
    {
        // Six register words are decoded into fields, and a table of only three words throws
        // InvalidOperationException.
        var adf = new Adf4350(new uint[] { 0x00010008, 0x00008011, 0x00004E42, 0x000004B3, 0x00EC803C, 0x00580005 });
        Assert.Equal(2u, adf.RegisterValues.Reg0.integer);
        Assert.Equal(1u, adf.RegisterValues.Reg0.fractional);
        Assert.Equal(2, adf.RegisterValues.Reg1.modulus);
        Assert.Equal(1, adf.RegisterValues.Reg2.rDivider);
        Assert.Throws<InvalidOperationException>(() => new Adf4350(new uint[3]));
    }

    [Fact]
    public void SignedFeatureWithABadSignatureIsNotValid()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "feature.dat");
        // The validity window runs from a day ago to 30 days ahead, so the dates alone would pass.
        // The zero bytes do not sign the feature, so SignatureIsValid and FeatureIsValid are both
        // false.
        SignedFeature.Write(path, "KXX-1234", "Feature", Convert.ToBase64String(new byte[128]), DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
        var feature = new SignedFeature(path);
        Assert.Equal("Feature", feature.Feature);
        Assert.False(feature.SignatureIsValid);
        Assert.False(feature.FeatureIsValid);
        // The same bytes, checked as a calibration signature against the production public key,
        // must also fail.
        Assert.False(Gardezo.Platform.SignUtilities.VerifyCalibrationSignature("KXX-1234", DateTime.UtcNow, DateTime.UtcNow.AddYears(1),
            Gardezo.Platform.SignUtilities.ProductionCalibrationPublicKey, Convert.ToBase64String(new byte[128])));
    }
}

public class CollectionTests
{
    [Fact]
    public void AddRangeStoresTheItemsItReports()
    {
        var list = new Gardezo.Platform.Collections.ObservableCollection<object>();
        System.Collections.IList? reported = null;
        list.CollectionChanged += (s, e) => reported = e.NewItems;
        // Each pass of this sequence makes new objects.
        list.AddRange(Enumerable.Range(0, 3).Select(_ => new object()));
        // The event's items and the list's items must be the same objects. Enumerating the lazy
        // sequence twice would create different ones and fail this check.
        Assert.Equal(reported!.Cast<object>(), list);
    }

    [Fact]
    public void AssigningThroughTheIndexerRaisesReplace()
    {
        var list = new Gardezo.Platform.Collections.ObservableCollection<string>(new[] { "a", "b" });
        Gardezo.Platform.Collections.NotifyCollectionChangedEventArgs? args = null;
        list.CollectionChanged += (s, e) => args = e;
        // Setting index 1 replaces "b" with "c" and raises one Replace notification that carries
        // the old item.
        list[1] = "c";
        Assert.Equal(Gardezo.Platform.Collections.NotifyCollectionChangedAction.Replace, args!.Action);
        Assert.Equal("b", args.OldItems![0]);
        Assert.Equal(new[] { "a", "c" }, list);
    }
}

public class SerialisationAndStreamTests
{
    [Fact]
    public void BinarySerializerRoundTripsCalibrationConstants()
    {
        var c = new RefCalConstants(new ComplexNumber(1, 2), new ComplexNumber(3, 4), new ComplexNumber(5, 6));
        var bytes = Serializer.Serialize(c);
        int index = 0;
        // Deserialize reads from index and moves it past the bytes it consumed.
        var back = Serializer.Deserialize<RefCalConstants>(bytes, ref index);
        // An index equal to the length shows that every byte was read.
        Assert.Equal(bytes.Length, index);
        Assert.Equal(6, back.C.Imag, 3);
        Assert.Equal(3, back.B.Real, 3);
    }

    [Fact]
    public void XmlUtilitiesSerialiseAndDeserialiseARange()
    {
        var doc = new System.Xml.XmlDocument();
        var root = doc.CreateElement("Root");
        doc.AppendChild(root);
        // Range(1, 5, 2) is written under Root and read back, and the two are compared through
        // ToString.
        XmlUtilities.Serialise(new Range(1, 5, 2), root);
        var back = XmlUtilities.Deserialise<Range>(root);
        Assert.Equal(new Range(1, 5, 2).ToString(), back.ToString());
    }

    [Fact]
    public void LinqXmlDatesRoundTripWithKindAndFractions()
    {
        // A UTC time with 123 ms, so both the kind and the fraction must survive the attribute
        // text.
        var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc).AddMilliseconds(123);
        var element = new System.Xml.Linq.XElement("Device");
        Gardezo.Platform.Xml.LinqXmlExtensions.TryAdd(element, "CalDate", when);
        Gardezo.Platform.Xml.LinqXmlExtensions.TryAdd(element, "Checked", new DateTimeOffset(when).ToOffset(TimeSpan.FromHours(2)));
        var back = Gardezo.Platform.Xml.LinqXmlExtensions.Convert<DateTime>(element.Attribute("CalDate")!);
        Assert.Equal(when, back);
        Assert.Equal(DateTimeKind.Utc, back.Kind);
        // DateTimeOffset equality compares instants and ignores the offset, so this checks that
        // the moment survives the +02:00 text.
        Assert.Equal(new DateTimeOffset(when), Gardezo.Platform.Xml.LinqXmlExtensions.Convert<DateTimeOffset>(element.Attribute("Checked")!));
    }

    [Fact]
    public void ClosingSimulatedStreamsFreesTheHostAndNeedsNoPeer()
    {
        var host = "host-" + Guid.NewGuid();
        var server = new SimulatedStream($"Host={host}");
        server.Accept();
        server.Close();
        // A second Accept on the same host succeeds only if Close released it.
        var again = new SimulatedStream($"Host={host}");
        again.Accept();
        // A client opening the host connects to the accepting stream, which then reports open.
        // Closing a stream that was never opened must not throw.
        new SimulatedStream($"Host={host}").Open();
        Assert.True(again.IsOpen());
        new SimulatedStream($"Host={host}").Close();

        // The same sequence with the SimulatedStream of the Gardezo.Platform.ProtoMan namespace,
        // which takes ConnectionParameters.
        var older = new Gardezo.Platform.ProtoMan.SimulatedStream(new Gardezo.Platform.ProtoMan.ConnectionParameters($"Host={host}"));
        older.Accept();
        older.Close();
        var olderAgain = new Gardezo.Platform.ProtoMan.SimulatedStream(new Gardezo.Platform.ProtoMan.ConnectionParameters($"Host={host}"));
        olderAgain.Accept();
        new Gardezo.Platform.ProtoMan.SimulatedStream(new Gardezo.Platform.ProtoMan.ConnectionParameters($"Host={host}")).Open();
        Assert.True(olderAgain.IsOpen());
        new Gardezo.Platform.ProtoMan.SimulatedStream(new Gardezo.Platform.ProtoMan.ConnectionParameters($"Host={host}")).Close();
    }

    [Fact]
    public void SimulatedStreamsExchangeBytes()
    {
        var factory = new SimulatedStreamFactory("simulated");
        var host = "host-" + Guid.NewGuid();
        var server = factory.Create($"Stream=simulated;Host={host}");
        server.Accept();
        var found = new List<string>();
        factory.DeviceDiscovered += (f, id, type, conn, cs) => found.Add(cs);
        // Discovery reports the accepting host's connection string through DeviceDiscovered.
        factory.StartDiscovery();
        Assert.Contains($"Stream=simulated;Host={host}", found);

        var client = factory.Create($"Stream=simulated;Host={host}");
        client.Open();
        Assert.True(client.IsOpen());
        // Three bytes go from client to server, then one byte back. Read returns the count
        // available, 1, although 3 were asked for.
        client.Write(new byte[] { 1, 2, 3 }, 0, 3);
        var buffer = new byte[3];
        Assert.Equal(3, server.Read(buffer, 0, 3));
        Assert.Equal(new byte[] { 1, 2, 3 }, buffer);
        server.Write(new byte[] { 9 }, 0, 1);
        Assert.Equal(1, client.Read(buffer, 0, 3));
        Assert.Equal(9, buffer[0]);
    }
}

public class MirotixPlatformTests
{
    [Fact]
    public void OlderUnitsConvertFrequency()
    {
        // 2 MHz expressed in kHz gives 2000, with the target unit first.
        Assert.Equal(2000, Mirotix.Platform.Units.Frequency.Convert(Mirotix.Platform.Units.Unit.kHz, 2, Mirotix.Platform.Units.Unit.MHz), 6);
    }

    [Fact]
    public void OlderRangeContainsValuesOnItsStepGrid()
    {
        // The same step-grid rule holds here: 0.3 lies on the 0.1 grid and 0.35 does not.
        var range = new Mirotix.Platform.Range(0, 1, 0.1);
        Assert.True(range.Contains(0.3));
        Assert.False(range.Contains(0.35));
    }
}
