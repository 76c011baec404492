/*
 * Converts plot limits, limit results and power measurements into version 2 report objects for a
 * given TraceModel. GetXUnits pairs the display unit from the current app state with the base unit
 * for the trace's x axis. The conversions use these units to express x positions in base units.
 * Minimum and maximum limit levels are converted into the trace's format using both power
 * setpoints, while other y values keep their own units. Enum values outside the handled cases
 * throw NotImplementedException.
 */
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.Report.Version2;
using Gardezo.UnifyShared.Models;
using Limit = Gardezo.Report.Version2.Limit;
using LimitType = Gardezo.Platform.Plots.LimitType;
using PowerMeasurement = Gardezo.Report.Version2.PowerMeasurement;
using PowerMeasurementType = Gardezo.Platform.Plots.PowerMeasurementType;
using Gardezo.UnifyShared.Enums;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared;

// Extensions that convert platform objects to reporting objects
public static class PlatformReportExtensions
{
    /// <summary>
    /// Returns (display unit, base unit); the display half is read from app state on each call.
    /// </summary>
    public static (Unit, Unit) GetXUnits(this XAxisType xAxis)
    {
        switch (xAxis)
        {
            case XAxisType.Frequency: return (AppResources.ConfigurationManager.AppState.FrequencyUnit, Bundle.BaseFreqUnit);
            case XAxisType.Distance: return (AppResources.ConfigurationManager.AppState.DistanceUnit, Bundle.BaseDistUnit);
            case XAxisType.Time: return (AppResources.ConfigurationManager.AppState.TimeUnit, Bundle.BaseTimeUnit);
            default: throw new NotImplementedException("Unsupported X axis type " + xAxis.ToString());
        }
    }

    /// <summary>
    /// Tolerance and ripple limits keep the limit's own y unit without conversion, unlike minimum
    /// and maximum.
    /// </summary>
    public static Limit ToReportLimit(this Platform.Plots.Limit limit, TraceModel trace)
    {
        Limit reportLimit;  
        switch (limit.Type)
        {
            case LimitType.Minimum:
                reportLimit = new Limit(Gardezo.Report.Version2.LimitType.Minimum, trace.Format)
                {
                    Reference = trace.Format.Convert(limit.Y1, limit.YUnit, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm)
                };
                break;

            case LimitType.Maximum:
                reportLimit = new Limit(Gardezo.Report.Version2.LimitType.Maximum, trace.Format)
                {
                    Reference = trace.Format.Convert(limit.Y1, limit.YUnit, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm)
                };
                break;

            case LimitType.Tolerance:
                reportLimit = new Limit(Gardezo.Report.Version2.LimitType.Tolerance, limit.YUnit)
                {
                    Reference = limit.Y1,
                    Tolerance = limit.Tolerance
                };
                break;

            case LimitType.Ripple:
                reportLimit = new Limit(Gardezo.Report.Version2.LimitType.Ripple, limit.YUnit)
                {
                    Ripple = limit.Ripple
                };
                break;
            default:
                throw new NotImplementedException();
        }
        reportLimit.Name = limit.Label;

        Unit limitXUnit = limit.XUnit;
        // A trace with no x axis throws InvalidOperationException here through Nullable.Value.
        Unit traceXUnit = trace.XAxis!.Value.GetXUnits().Item2;
        var result = trace.LimitResults.FirstOrDefault(lr => lr.Definition == limit);
        // The report limit gets an x range only when the limit is finite in x and its matching
        // result is not in time mode.
        if (!limit.IsInfiniteX && !result.IsTimeMode)
        {
            // Converts X1 and X2 from the limit's unit into the trace's base unit; if the base
            // unit were kHz, 2 MHz would become 2000.
            reportLimit.Range = new Range(traceXUnit.Convert(limit.X1, limitXUnit), traceXUnit.Convert(limit.X2, limitXUnit));
        }
        return reportLimit;
    }

    /// <summary>
    /// Moves the maximum and minimum x values from the display unit into the base unit and leaves y
    /// unchanged.
    /// </summary>
    public static TestResult ToReportTestResult(this LimitResult result, TraceModel trace)
    {
        var (from, to) = trace.XAxis!.Value.GetXUnits();
        var maximum = result.Maximum;
        var minimum = result.Minimum;
        var average = result.Average;
        double? ripple = null;
        // An undecided result is reported as failing.
        var pass = result.IsPassing ?? false;
        if (average != null)
        {
            // Ripple is the spread of the y values and is set only when an average exists, which
            // requires both maximum and minimum to be present.
            ripple = Math.Abs(maximum!.Value.Y - minimum!.Value.Y);
        }
        if (maximum != null)
        {
            maximum = new PointD(to.Convert(maximum.Value.X, from), maximum.Value.Y);
        }
        if (minimum != null)
        {
            minimum = new PointD(to.Convert(minimum.Value.X, from), minimum.Value.Y);
        }
        return new TestResult(
            trace.Format, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm, null, null, null, null, null, null)
        {
            Maximum = maximum,
            Minimum = minimum,
            Average = average,
            Ripple = ripple,
            Pass = pass
        };
    }

    /// <summary>
    /// Maps the measurement type and converts Range_kHz from kHz into the base frequency unit.
    /// </summary>
    public static PowerMeasurement ToReportPowerMeasurement(this Platform.Plots.PowerMeasurement powerMeasurement, TraceModel trace)
    {        
        PowerMeasurement reportMeasurement; 
        switch (powerMeasurement.Type)
        {
            case PowerMeasurementType.CW:
                reportMeasurement = new PowerMeasurement(Gardezo.Report.Version2.PowerMeasurementType.CW, trace.Format);
                break;
            case PowerMeasurementType.Modulated:
                reportMeasurement = new PowerMeasurement(Gardezo.Report.Version2.PowerMeasurementType.Modulated, trace.Format);
                break;
            default: 
                throw new NotImplementedException();
        }
        reportMeasurement.Range = new Range(Bundle.BaseFreqUnit.Convert(powerMeasurement.Range_kHz, Unit.kHz));
        return reportMeasurement;
    }
}
