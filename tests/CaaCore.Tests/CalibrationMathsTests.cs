/*
 * Checks the calibration maths against synthetic data. Four cases are covered: an open-short-load
 * reference plane built from a known error box, its status as age and temperature change, a
 * five-standard six-port reflectometer fit, and replacing a used reference plane by reading a
 * saved one. Every reading is computed from the model, so a correct correction must give back the
 * coefficient that went in.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.CaaCore.Iva.Calibration;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;

namespace CaaCore.Tests;

public class CalibrationMathsTests
{
    // Error box of a port: measured = e00 + e01e10 * G / (1 - e11 * G).
    static readonly ComplexNumber E00 = new(0.05, -0.02), E11 = new(0.1, 0.04), E0110 = new(0.8, 0.3);
    /// <summary>
    /// Applies the error box to a true coefficient. For the load, G = 0, the measured value is just
    /// E00.
    /// </summary>
    static ComplexNumber Measure(ComplexNumber g) => E00 + E0110 * g / (1.0 - E11 * g);

    /// <summary>
    /// Compares by the magnitude of the complex difference, so real and imaginary errors count
    /// together.
    /// </summary>
    static void AssertClose(ComplexNumber expected, ComplexNumber actual, double tolerance = 1e-9)
    {
        Assert.True(ComplexMath.Mag(expected - actual) < tolerance, $"expected {expected}, got {actual}");
    }

    [Fact]
    public void OpenShortLoadCorrectionRecoversTheDutBetweenCalibratedFrequencies()
    {
        var std = new Dictionary<OslStandard, ComplexNumber>
        {
            [OslStandard.Open] = new(1, 0),
            [OslStandard.Short] = new(-1, 0),
            [OslStandard.Load] = new(0, 0),
        };
        var measured = std.ToDictionary(kv => kv.Key, kv => Measure(kv.Value));
        var data = new CaaReferencePlaneData();
        // The same standards and readings are added at 1000, 2000 and 3000, so the error terms
        // match at every point. At 1500, between points, the correction must still return the DUT
        // within 1e-9.
        data.AddPoint(1000, std, measured, LoInjectionSide.LO_ABOVE_RF);
        data.AddPoint(2000, std, measured, LoInjectionSide.LO_ABOVE_RF);
        data.AddPoint(3000, std, measured, LoInjectionSide.LO_ABOVE_RF);

        var dut = new ComplexNumber(0.3, -0.2);
        AssertClose(dut, data.GetReflectionCoefficient(1500, Measure(dut), LoInjectionSide.LO_ABOVE_RF));

        // The calibrator saves and loads this data as XML; the correction must survive it.
        var stream = new MemoryStream();
        data.Write(stream);
        stream.Position = 0;
        var read = new CaaReferencePlaneData();
        read.Read(stream);
        // After the XML round trip the check is made at 1000, a calibrated frequency, with a
        // looser 1e-6 tolerance.
        AssertClose(dut, read.GetReflectionCoefficient(1000, Measure(dut), LoInjectionSide.LO_ABOVE_RF), 1e-6);
    }

    [Fact]
    public void ReferencePlaneValidityFollowsAgeAndTemperature()
    {
        var data = new CaaReferencePlaneData();
        var changes = new List<CalStatus>();
        data.StatusChanged += (s, e) => changes.Add(e.To);
        var calDate = new DateTime(2024, 1, 1, 8, 0, 0, DateTimeKind.Utc);

        // With no points the data stays Nonexistent, and this first Validate raises no
        // StatusChanged, as the final list shows.
        data.Validate(calDate, 28, LoInjectionSide.LO_BELOW_RF);
        Assert.Equal(CalStatus.Nonexistent, data.Status);

        var std = new Dictionary<OslStandard, ComplexNumber> { [OslStandard.Open] = new(1, 0), [OslStandard.Short] = new(-1, 0), [OslStandard.Load] = new(0, 0) };
        data.AddPoint(1000, std, std, LoInjectionSide.LO_BELOW_RF);
        data.CalDate = calDate;
        data.Temperature_C = 28;

        // One hour old and two degrees off the calibration temperature counts as Valid.
        data.Validate(calDate.AddHours(1), 30, LoInjectionSide.LO_BELOW_RF);
        Assert.Equal(CalStatus.Valid, data.Status);
        // Nine degrees off moves the status to CalibratingVerify.
        data.Validate(calDate.AddHours(1), 37, LoInjectionSide.LO_BELOW_RF);
        Assert.Equal(CalStatus.CalibratingVerify, data.Status);
        // Hysteresis: 7 degrees off keeps it in verification, 5 degrees brings it back.
        data.Validate(calDate.AddHours(1), 35, LoInjectionSide.LO_BELOW_RF);
        Assert.Equal(CalStatus.CalibratingVerify, data.Status);
        data.Validate(calDate.AddHours(1), 33, LoInjectionSide.LO_BELOW_RF);
        Assert.Equal(CalStatus.Valid, data.Status);
        // At 13 hours old, back at the calibration temperature, the status is Invalid, yet IsValid
        // is still true. At 37 hours it is Expired and IsValid turns false.
        data.Validate(calDate.AddHours(13), 28, LoInjectionSide.LO_BELOW_RF);
        Assert.Equal(CalStatus.Invalid, data.Status);
        Assert.True(data.IsValid);
        data.Validate(calDate.AddHours(37), 28, LoInjectionSide.LO_BELOW_RF);
        Assert.Equal(CalStatus.Expired, data.Status);
        Assert.False(data.IsValid);

        // Each transition is reported once; the Validate at 35 degrees changed nothing and raised
        // no event.
        Assert.Equal(new[] { CalStatus.Valid, CalStatus.CalibratingVerify, CalStatus.Valid, CalStatus.Invalid, CalStatus.Expired }, changes);
    }

    [Fact]
    public void SixPortCalibrationGivesTheReturnLossOfAKnownLoad()
    {
        // Detectors 3..5 see q |1 + A G|^2 relative to the reference detector 6.
        double[] q = { 1.2, 0.8, 1.5 };
        ComplexNumber[] a = { new(-0.9, 0.5), new(0.7, 0.8), new(0.2, -1.1) };
        SixPortMeasurement Reading(ComplexNumber g)
        {
            const double reference_dBm = -10;
            double[] p = Enumerable.Range(0, 3).Select(n => reference_dBm + 10 * Math.Log10(q[n] * ComplexMath.Norm(1.0 + a[n] * g))).ToArray();
            return new SixPortMeasurement(p[0], p[1], p[2], reference_dBm);
        }

        // Five known coefficients, one for each FiveCalStandard value 0 to 4.
        var standards = new[] { new ComplexNumber(1, 0), new(-1, 0), new(0, 0), new(0, 1), new(0.5, -0.5) };
        var measurements = new Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>>();
        for (int i = 0; i < 5; i++)
        {
            measurements[(FiveCalStandard)i] = Tuple.Create(Reading(standards[i]), standards[i]);
        }

        var data = new IvaReflectometerData();
        Assert.True(data.AddPoint(1000, measurements, LoInjectionSide.High));

        // A load with 20 dB return loss: |G| = 0.1.
        var load = new ComplexNumber(0.06, 0.08);
        var m = Reading(load);
        var g = data.GetReflectionCoefficient(1000, new[] { m.Port3_dBm, m.Port4_dBm, m.Port5_dBm, m.Port6_dBm }, LoInjectionSide.High);
        Assert.Equal(20.0, -20 * Math.Log10(ComplexMath.Mag(g)), 6);

        // Too few standards cannot be fitted: nothing is stored.
        var few = new Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>>(measurements.Take(3));
        Assert.False(data.AddPoint(2000, few, LoInjectionSide.High));
        // A failed AddPoint leaves no constants at 2000.
        Assert.Null(data.GetMeasuredConstants(2000, LoInjectionSide.High));
    }

    [Fact]
    public void ReferencePlaneFileReadIntoDataAlreadyUsedGivesTheNewCorrection()
    {
        var std = new Dictionary<OslStandard, ComplexNumber> { [OslStandard.Open] = new(1, 0), [OslStandard.Short] = new(-1, 0), [OslStandard.Load] = new(0, 0) };
        var measured = std.ToDictionary(kv => kv.Key, kv => Measure(kv.Value));
        var data = new CaaReferencePlaneData();
        data.AddPoint(1000, std, measured, LoInjectionSide.LO_ABOVE_RF);
        data.AddPoint(3000, std, measured, LoInjectionSide.LO_ABOVE_RF);
        var dut = new ComplexNumber(0.3, -0.2);
        AssertClose(dut, data.GetReflectionCoefficient(2000, Measure(dut), LoInjectionSide.LO_ABOVE_RF));

        // A new calibration at the same frequencies, of a port with no error, read into it.
        var ideal = new CaaReferencePlaneData();
        ideal.AddPoint(1000, std, std, LoInjectionSide.LO_ABOVE_RF);
        ideal.AddPoint(3000, std, std, LoInjectionSide.LO_ABOVE_RF);
        var stream = new MemoryStream();
        ideal.Write(stream);
        stream.Position = 0;
        data.Read(stream);
        AssertClose(Measure(dut), data.GetReflectionCoefficient(2000, Measure(dut), LoInjectionSide.LO_ABOVE_RF), 1e-6);
    }
}
