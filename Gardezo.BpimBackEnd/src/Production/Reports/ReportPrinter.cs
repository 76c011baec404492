/*
 * Turns a finished production test into a report bundle and its optional exports. PrintTestReport
 * sets the culture and unit formatting and fills the report header from TestModel. For each step
 * it then draws a plot if asked, through CreatePlot, which picks CreatePimPlot or CreateTimePlot
 * by step type. It hands the step to AddReportItem, which picks one of four bundle result methods
 * by step type and instrument type. After all steps the bundle is serialized, then zip, PDF and
 * xlsx files are written when their paths are set. The calling thread's UI culture is changed and
 * stays changed after return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.Report.Version2;
using Gardezo.Report.Version2.Pdf;
using Gardezo.Report.Version2.SpreadSheet;
using Gardezo.BpimCommon;
using MeasurementType = Gardezo.Platform.MeasurementType;
using MarkerType = Gardezo.Platform.Plots.MarkerType;
using PowerMeasurement = Gardezo.Platform.Plots.PowerMeasurement;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Gardezo.BpimBackEnd.Production.Reports;

public static class ReportPrinter
{
    /// <summary>
    /// Steps are added to the bundle in list order, each labelled with its own StepNumber. Only a
    /// zip failure is caught and returned through warnings; any other exception reaches the caller,
    /// possibly after some output files have already been written.
    /// </summary>
    public static void PrintTestReport(SettingsModel settings, TestModel test, List<ReportItemModel> items, out List<Notification> warnings)
    {
        warnings = new();

        // The same culture drives the formatter, the PDF and the translated step and port labels.
        CultureInfo culture = new(settings.Language);
        // Set on the current thread and not restored, so later code on this thread keeps this UI
        // culture.
        Thread.CurrentThread.CurrentUICulture = culture;

        // Both PIM test types show their values in the chosen PIM unit; the same map goes to the
        // PDF generator so the two agree.
        Dictionary<TestType, Unit> unitOverrides = new()
        {
            { TestType.SweptPIM, settings.PimUnit },
            { TestType.PIM, settings.PimUnit },
        };

        // Times print in seconds, frequencies in MHz and RF power in watts, with the local time
        // zone id; the PDF call below repeats these same arguments.
        StringFormatter stringFormatter = new(culture, TimeZoneInfo.Local.Id.ToString(), BundleVersion.VERSION_2_2_0, unitOverrides, timeUnit: Unit.s, freqUnit: Unit.MHz, rfPowerUnit: Unit.W);

        // Created before the bundle is opened on this folder; CreateDirectory does nothing when
        // the folder already exists.
        Directory.CreateDirectory(settings.ReportPath);

        Bundle bundle = new(settings.ReportPath);
        // Called with clear: true before any report field is set.
        bundle.Init(clear: true);

        bundle.Report.ReportType = Gardezo.Report.Version2.Pdf.ReportType.ProductionTestReport;

        bundle.Report.Operator = test.Operator;                           // test operator - "Test Engineer"
        bundle.Report.Description = test.Description;                     // test description
        bundle.Report.TestName = test.TestName;                           // test file name
        bundle.Report.DUTModel = test.DutModel;                           // DUT model
        bundle.Report.DUTSerialNumber = test.DutSerialNumber;             // DUT serial #
        bundle.Report.Date = test.DateUtc;                                // test start time  - "3/24/21 1:39:49 PM"
        bundle.Report.TestPassed = test.Passed;                           // test pass/fail

        bundle.Report.PeakPimPowerSetPoint_dBm = test.PeakPimPowerSetpoint_dBm.GetValueOrDefault(); // sets to zero if null (used to be default decimal value)
        bundle.Report.PeakPim_dBm = test.PeakPim_dBm;

        // set logo in report
        if (settings.UsingCustomLogo)
        {
            bundle.Report.ContractorLogo = settings.ContractorLogoPath;
        }

        foreach (ReportItemModel item in items)
        {
            (PlotModel plotModel, PlotData plotData) = item.CreatePlot ? CreatePlot(item, settings.PimUnit) : (null, null);
            // Example: StepNumber 3 with Description Low Band gives the translated step label
            // followed by 3: Low Band; a blank or whitespace-only Description leaves just the
            // label and the number.
            string comment = $"{stringFormatter.T("Report_TestStep")} {item.StepNumber}";       // "Test Step 1"
            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                comment += ": " + item.Description;                                             // ": Low Band"
            }

            // The instrument comes from each step, so different steps can name different
            // instruments.
            AddReportItem(bundle, test, item, item.Instrument, stringFormatter, plotModel, plotData, comment);
        }

        // generates .pimbundle
        bundle.Serialize();

        // generates zip file of .pimbundle
        if (settings.GenerateZip)
        {
            // A zip failure becomes a warning, so the PDF and xlsx steps still run.
            try
            {
                bundle.Zip(settings.ZipPath);
            }
            catch (Exception ex)
            {
                warnings.Add(new Notification(NotificationType.Warning, "Failed to generate zip of test report", ex.Message));
            }
        }

        // generates test report PDF
        if (settings.GeneratePdf)
        {
            // Culture, time zone, bundle version, unit map and units repeat those given to the
            // StringFormatter, so the PDF formats values the same way.
            bundle.GenerateProductionTestReport(0, settings.PdfPath, layout: Orientation.Portrait, culture, TimeZoneInfo.Local.Id.ToString(), BundleVersion.VERSION_2_2_0, unitOverrides, timeUnit: Unit.s, freqUnit: Unit.MHz, rfPowerUnit: Unit.W);
        }

        // generates test report xlsx
        if (settings.GenerateXlsx)
        {
            // Runs last, after serialization and any PDF; it receives the bundle itself,
            // settings.PdfPath and the shared formatter.
            ProductionXlsxReport.CreateOrUpdateProductionXlsxReport(settings.XlsxPath, test.TestName, bundle, settings.PdfPath, pimUnits: settings.PimUnit, stringFormatter);
        }
    }

    /// <summary>
    /// Chooses among four bundle methods: a swept (PimModeModel) or time (TimeModeModel) step, each
    /// with either a BpimModel instrument, which reports front end and transceiver, or any other
    /// instrument, which reports the transceiver alone. Any other step type throws
    /// NotImplementedException, even when no plot was requested.
    /// </summary>
    static void AddReportItem(Bundle bundle, TestModel test, ReportItemModel item, InstrumentModel instrument, StringFormatter stringFormatter, PlotModel plotModel, PlotData plotData, string comment)
    {
        if (item is PimModeModel pim)
        {
            // For a BpimModel the model names get the suffixes (FE) and (TX) so the two units can
            // be told apart, e.g. model X becomes X (FE) for the front end.
            if (instrument is BpimModel bpim)
            {
                // Each sweep range goes in as a one-element list, and each port as the translated
                // Port label plus its 1-based number, e.g. TxPortNumber 2 gives the label followed
                // by 2. The peak Tx powers and the peak X and Y come from Peak unconverted, while
                // plotModel and plotData hold values in the PIM unit.
                bundle.AddBpimSweptPimResult
                (
                    bundle.Report,
                    bpim.FrontEndSerialNumber, bpim.FrontEndModel + " (FE)", bpim.FrontEndSoftwareVersions, bpim.FrontEndCalDueDateUtc, bpim.FrontEndCalDateUtc, bpim.FrontEndSignature,
                    bpim.TransceiverSerialNumber, bpim.TransceiverModel + " (TX)", bpim.TransceiverSoftwareVersions, bpim.TransceiverCalDueDateUtc, bpim.TransceiverCalDateUtc, bpim.TransceiverSignature,
                    new() { pim.Tx1SweepRange_kHz },
                    new() { pim.Tx2SweepRange_kHz },
                    pim.Tx1Power_dBm,
                    pim.Tx2Power_dBm,
                    pim.Band,
                    pim.Product,
                    pim.RxRanges_kHz,
                    $"{stringFormatter.T("Port")} {item.TxPortNumber}",
                    $"{stringFormatter.T("Port")} {item.RxPortNumber}",
                    pim.PimThreshold_dBm,
                    plotModel,
                    plotData,
                    null,
                    test.DateUtc,
                    comment,
                    null,
                    pim.Peak.Tx[Gardezo.Platform.Pim.TransmitterID.Tx1].Power_dBm,
                    pim.Peak.Tx[Gardezo.Platform.Pim.TransmitterID.Tx2].Power_dBm,
                    new(pim.Peak.X, pim.Peak.Y),
                    Unit.dBm,
                    pim.Pass,
                    null
                );
            }
            else
            {
                // Same arguments as the BpimModel branch without the front-end group, and the
                // transceiver model name gets no suffix.
                bundle.AddSweptPimResult
                (
                    bundle.Report,
                    instrument.TransceiverSerialNumber, instrument.TransceiverModel, instrument.TransceiverSoftwareVersions, instrument.TransceiverCalDueDateUtc, instrument.TransceiverCalDateUtc, instrument.TransceiverSignature,
                    new() { pim.Tx1SweepRange_kHz },
                    new() { pim.Tx2SweepRange_kHz },
                    pim.Tx1Power_dBm,
                    pim.Tx2Power_dBm,
                    pim.Band,
                    pim.Product,
                    pim.RxRanges_kHz,
                    $"{stringFormatter.T("Port")} {item.TxPortNumber}",
                    $"{stringFormatter.T("Port")} {item.RxPortNumber}",
                    pim.PimThreshold_dBm,
                    plotModel,
                    plotData,
                    null,
                    test.DateUtc,
                    comment,
                    null,
                    pim.Peak.Tx[Gardezo.Platform.Pim.TransmitterID.Tx1].Power_dBm,
                    pim.Peak.Tx[Gardezo.Platform.Pim.TransmitterID.Tx2].Power_dBm,
                    new(pim.Peak.X, pim.Peak.Y),
                    Unit.dBm,
                    pim.Pass,
                    null
                );
            }
        }
        else if(item is TimeModeModel time)
        {
            // Time steps pass single Tx1, Tx2 and Rx frequencies instead of range lists; the
            // remaining arguments match the swept branch.
            if (instrument is BpimModel bpim)
            {
                bundle.AddBpimPimResult
                (
                    bundle.Report,
                    bpim.FrontEndSerialNumber, bpim.FrontEndModel + " (FE)", bpim.FrontEndSoftwareVersions, bpim.FrontEndCalDueDateUtc, bpim.FrontEndCalDateUtc, bpim.FrontEndSignature,
                    bpim.TransceiverSerialNumber, bpim.TransceiverModel + " (TX)", bpim.TransceiverSoftwareVersions, bpim.TransceiverCalDueDateUtc, bpim.TransceiverCalDateUtc, bpim.TransceiverSignature,
                    time.Tx1Freq_kHz,
                    time.Tx2Freq_kHz,
                    time.Tx1Power_dBm,
                    time.Tx2Power_dBm,
                    time.Band,
                    time.Product,
                    time.RxFreq_kHz,
                    $"{stringFormatter.T("Port")} {item.TxPortNumber}",
                    $"{stringFormatter.T("Port")} {item.RxPortNumber}",
                    time.PimThreshold_dBm,
                    plotModel,
                    plotData,
                    null,
                    test.DateUtc,
                    comment,
                    null,
                    time.Peak.Tx[Gardezo.Platform.Pim.TransmitterID.Tx1].Power_dBm,
                    time.Peak.Tx[Gardezo.Platform.Pim.TransmitterID.Tx2].Power_dBm,
                    new(time.Peak.X, time.Peak.Y),
                    Unit.dBm,
                    time.Pass,
                    null
                );
            }
            else
            {
                // Transceiver-only form of the time result, mirroring the swept case.
                bundle.AddPimResult
                (
                    bundle.Report,
                    instrument.TransceiverSerialNumber, instrument.TransceiverModel, instrument.TransceiverSoftwareVersions, instrument.TransceiverCalDueDateUtc, instrument.TransceiverCalDateUtc, instrument.TransceiverSignature,
                    time.Tx1Freq_kHz,
                    time.Tx2Freq_kHz,
                    time.Tx1Power_dBm,
                    time.Tx2Power_dBm,
                    time.Band,
                    time.Product,
                    time.RxFreq_kHz,
                    $"{stringFormatter.T("Port")} {item.TxPortNumber}",
                    $"{stringFormatter.T("Port")} {item.RxPortNumber}",
                    time.PimThreshold_dBm,
                    plotModel,
                    plotData,
                    null,
                    test.DateUtc,
                    comment,
                    null,
                    time.Peak.Tx[Gardezo.Platform.Pim.TransmitterID.Tx1].Power_dBm,
                    time.Peak.Tx[Gardezo.Platform.Pim.TransmitterID.Tx2].Power_dBm,
                    new(time.Peak.X, time.Peak.Y),
                    Unit.dBm,
                    time.Pass,
                    null
                );
            }
        }
        else
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converts the fixed -140 to -40 dBm window and the step threshold into pimUnit once, passing
    /// both Tx powers, which may be null, then builds the plot that matches the step's type.
    /// </summary>
    static (PlotModel model, PlotData data) CreatePlot(ReportItemModel item, Unit pimUnit)
    {
        double yAxisMax = Units.Convert(pimUnit, -40, Unit.dBm, item.Tx1Power_dBm, item.Tx2Power_dBm);
        double yAxisMin = Units.Convert(pimUnit, -140, Unit.dBm, item.Tx1Power_dBm, item.Tx2Power_dBm);
        double pimThreshold = Units.Convert(pimUnit, item.PimThreshold_dBm, Unit.dBm, item.Tx1Power_dBm, item.Tx2Power_dBm);

        if (item is PimModeModel pim)
        {
            return CreatePimPlot(pim, pimUnit, yAxisMin, yAxisMax, pimThreshold);
        }

        if (item is TimeModeModel time)
        {
            return CreateTimePlot(time, pimUnit, yAxisMin, yAxisMax, pimThreshold);
        }

        throw new NotImplementedException();
    }

    /// <summary>
    /// First builds the OxyPlot model: one line per measurement list, with X turned into MHz and Y
    /// into pimUnit. The X axis is then clipped to the data and a red threshold line added.
    /// Separately it builds PlotData, with one sorted, de-duplicated TraceData per list, in the
    /// same order as the lines.
    /// </summary>
    static (PlotModel model, PlotData data) CreatePimPlot(PimModeModel model, Unit pimUnit, double yAxisMin, double yAxisMax, double pimThreshold)
    {
        // plot model
        PlotModel plot = new()
        {
            Axes =
            {
                new LinearAxis
                {
                    // Series attach to these axes through XAxisKey and YAxisKey, and
                    // GetAxisOrDefault looks the X axis up by this same key.
                    Key = "Frequency",
                    Title = "Frequency",
                    Unit = "MHz",
                    Position = AxisPosition.Bottom,
                    MajorGridlineStyle = LineStyle.Dash,
                    FontSize = 30,
                },
                new LinearAxis
                {
                    Key = "PIM",
                    Title = "PIM",
                    Unit = pimUnit.ToString(),
                    Position = AxisPosition.Left,
                    MajorStep = 10,
                    Maximum = yAxisMax,
                    Minimum = yAxisMin,
                    MajorGridlineStyle = LineStyle.Dash,
                    FontSize = 30,
                },
            },
        };
        ((IPlotModel)plot).Update(true);

        // Leaves the series list empty before the loop, which the range scan below relies on when
        // it casts every series to LineSeries.
        plot.Series.Clear();

        // Each inner list becomes its own line; an empty inner list still adds an empty series.
        foreach (List<MeasurementPoint> honestTracePoints in model.MeasurementPoints)
        {

            LineSeries honestTrace = new()
            {
                XAxisKey = "Frequency",
                YAxisKey = "PIM",
            };

            foreach (MeasurementPoint point in honestTracePoints)
            {
                // X is divided by KHZ_PER_MHZ to match the MHz axis, and Y is converted from dBm
                // to pimUnit using the step's Tx powers.
                honestTrace.Points.Add(new(point.X / Constants.KHZ_PER_MHZ, Units.Convert(pimUnit, point.Y, Unit.dBm, model.Tx1Power_dBm, model.Tx2Power_dBm)));
            }

            plot.Series.Add(honestTrace);
        }

        // clip range
        double minKHz = double.MaxValue;
        // These track the smallest and largest X already plotted, which are MHz values; if there
        // are no points at all they keep their starting extremes.
        double maxKHz = double.MinValue;
        // Runs before the threshold line is added, so only data lines are scanned and the cast to
        // LineSeries holds.
        foreach (Series series in plot.Series)
        {
            foreach (DataPoint point in ((LineSeries)series).Points)
            {
                if (point.X < minKHz)
                {
                    minKHz = point.X;
                }

                if (point.X > maxKHz)
                {
                    maxKHz = point.X;
                }
            }
        }

        // Aims for about ten gridlines, rounded up to whole MHz: a span of 1930 to 1990 gives 60 /
        // 10 = 6, and 1930 to 1935 gives 0.5, rounded up to 1.
        double majorStepMHz = Math.Ceiling((maxKHz - minKHz) / 10.0);
        // The step is zero for a single X value and negative with no points (MinValue minus
        // MaxValue); in both cases the axis keeps its automatic range.
        if (majorStepMHz > 0)
        {
            // Finds the axis keyed Frequency created above; setting Minimum and Maximum clips it
            // exactly to the data's X range.
            plot.GetAxisOrDefault("Frequency", plot.DefaultXAxis).MajorStep = majorStepMHz;
            plot.GetAxisOrDefault("Frequency", plot.DefaultXAxis).Minimum = minKHz;
            plot.GetAxisOrDefault("Frequency", plot.DefaultXAxis).Maximum = maxKHz;
        }

        // show PIM threshold on plot
        LineSeries thresholdTrace = new()
        {
            XAxisKey = "Frequency",
            YAxisKey = "PIM",
        };
        // The threshold is a horizontal line from the smallest to the largest X, so it spans just
        // the data; with no points its ends sit at MaxValue and MinValue.
        thresholdTrace.Points.Add(new(minKHz, pimThreshold));
        thresholdTrace.Points.Add(new(maxKHz, pimThreshold));
        thresholdTrace.Color = OxyColor.FromRgb(255, 0, 0);

        plot.Series.Add(thresholdTrace);
        ((IPlotModel)plot).Update(true);

        // plot data
        PlotData data = new();
        // A second pass over the same lists, so PlotData holds one trace per plotted line, in the
        // same order.
        foreach (List<MeasurementPoint> honestTracePoints in model.MeasurementPoints)
        {
            // SortedList keeps points ascending by MHz X whatever order they arrived in, and its
            // Add throws on a repeated key, hence the check below.
            SortedList<double, ComplexNumber> measurements = new();
            foreach (MeasurementPoint point in honestTracePoints)
            {
                // A repeated X keeps the first point and skips the later one; e.g. two points at
                // the same frequency with -110 and -105 dBm keep the converted -110. Keys are
                // compared after division, so only exactly equal MHz values count as repeats.
                if (measurements.TryGetValue(point.X / Constants.KHZ_PER_MHZ, out ComplexNumber value))
                {
                    // Logs the value already stored, which is converted to pimUnit, not the
                    // skipped point's Y.
                    Console.WriteLine($"Duplicate Swept PIM value: X - {point.X}, Y - {value}");
                    continue;
                }

                // Stored as a complex value whose imaginary part is zero.
                measurements.Add(point.X / Constants.KHZ_PER_MHZ, new(Units.Convert(pimUnit, point.Y, Unit.dBm, model.Tx1Power_dBm, model.Tx2Power_dBm), 0));
            }

            // Tagged SweptPIM, with MHz on X and pimUnit on Y, and marked as a finished, complete
            // sweep; the last two arguments pass the Tx powers.
            TraceData trace = new(MeasurementType.SweptPIM, Unit.MHz, pimUnit, measurements, new(), endOfSweep: true, completeSweep: true, model.Tx1Power_dBm, model.Tx2Power_dBm);

            // Each trace gets its own new marker built from the step's single Peak, not a peak
            // found within that trace.
            List<Marker> markers = new()
            {
                new(id: "Peak")
                {
                    // Peak marker X is shown in MHz and Y in pimUnit, like the trace.
                    Type = MarkerType.Value,
                    X = model.Peak.X / Constants.KHZ_PER_MHZ,
                    Y = Units.Convert(pimUnit, model.Peak.Y, Unit.dBm, model.Tx1Power_dBm, model.Tx2Power_dBm),
                },
            };

            // No power readings are attached; an empty list is passed.
            List<PowerMeasurement> powerMeasurements = new();

            data.Traces.Add(new(trace, markers, powerMeasurements));
        }

        // Both go to AddReportItem with the step; when no plot is requested, PrintTestReport
        // passes nulls in their place.
        return (plot, data);
    }

    /// <summary>
    /// Same two-pass build as CreatePimPlot, but X is used as stored, the axis is labelled sec and
    /// the traces are tagged PIM over Unit.s.
    /// </summary>
    static (PlotModel model, PlotData data) CreateTimePlot(TimeModeModel model, Unit pimUnit, double yAxisMin, double yAxisMax, double pimThreshold)
    {
        //plot model
        PlotModel plot = new()
        {
            Axes =
            {
                    new LinearAxis
                    {
                        Key = "Time",
                        Title = "Time",
                        Unit = "sec",
                        Position = AxisPosition.Bottom,
                        MajorGridlineStyle = LineStyle.Dash,
                        FontSize = 30,
                    },
                    new LinearAxis
                    {
                        Key = "PIM",
                        Title = "PIM",
                        Unit = pimUnit.ToString(),
                        Position = AxisPosition.Left,
                        MajorStep = 10,
                        Maximum = yAxisMax,
                        Minimum = yAxisMin,
                        MajorGridlineStyle = LineStyle.Dash,
                        FontSize = 30,
                    },
            },
        };
        ((IPlotModel)plot).Update(true);

        plot.Series.Clear();

        foreach (List<MeasurementPoint> honestTracePoints in model.MeasurementPoints)
        {
            LineSeries honestTrace = new()
            {
                XAxisKey = "Time",
                YAxisKey = "PIM",
            };

            foreach (MeasurementPoint point in honestTracePoints)
            {
                // X is not rescaled here, unlike the swept plot; only Y is converted to pimUnit.
                honestTrace.Points.Add(new(point.X, Units.Convert(pimUnit, point.Y, Unit.dBm, model.Tx1Power_dBm, model.Tx2Power_dBm)));
            }

            plot.Series.Add(honestTrace);
        }

        // clip range
        double minMilliseconds = double.MaxValue;
        // These track the smallest and largest raw X, which the axis labels sec and the trace tags
        // as Unit.s.
        double maxMilliseconds = double.MinValue;
        foreach (Series series in plot.Series)
        {
            // Only data lines exist at this point, so the cast to LineSeries holds.
            foreach (DataPoint point in ((LineSeries)series).Points)
            {
                if (point.X < minMilliseconds)
                {
                    minMilliseconds = point.X;
                }

                if (point.X > maxMilliseconds)
                {
                    maxMilliseconds = point.X;
                }
            }
        }

        // Example: X from 0 to 37 gives 3.7, rounded up to a step of 4; any span of 10 or less
        // gives a step of 1.
        double majorStepMilliseconds = Math.Ceiling((maxMilliseconds - minMilliseconds) / 10);
        // Skipped for a single X value or when there are no points, which leaves automatic
        // scaling.
        if (majorStepMilliseconds > 0)
        {
            plot.GetAxisOrDefault("Time", plot.DefaultXAxis).MajorStep = majorStepMilliseconds;
            plot.GetAxisOrDefault("Time", plot.DefaultXAxis).Minimum = minMilliseconds;
            plot.GetAxisOrDefault("Time", plot.DefaultXAxis).Maximum = maxMilliseconds;
        }

        // show PIM threshold on plot
        LineSeries thresholdTrace = new()
        {
            XAxisKey = "Time",
            YAxisKey = "PIM",
        };
        // The threshold line spans the data's X range at the converted threshold level.
        thresholdTrace.Points.Add(new(minMilliseconds, pimThreshold));
        thresholdTrace.Points.Add(new(maxMilliseconds, pimThreshold));
        thresholdTrace.Color = OxyColor.FromRgb(255, 0, 0);

        plot.Series.Add(thresholdTrace);
        ((IPlotModel)plot).Update(true);

        // plot data
        PlotData data = new();
        foreach (List<MeasurementPoint> honestTracePoints in model.MeasurementPoints)
        {
            // Keyed by the raw X, so points sort by time and only exactly equal X values count as
            // repeats.
            SortedList<double, ComplexNumber> measurements = new();
            foreach (MeasurementPoint point in honestTracePoints)
            {
                if (measurements.TryGetValue(point.X, out ComplexNumber value))
                {
                    // Reports the stored converted value, not the skipped point's Y.
                    Console.WriteLine($"Duplicate Time value: X - {point.X}, Y - {value}");
                    continue;
                }

                measurements.Add(point.X, new(Units.Convert(pimUnit, point.Y, Unit.dBm, model.Tx1Power_dBm, model.Tx2Power_dBm), 0));
            }

            // Tagged PIM, with seconds on X and pimUnit on Y.
            TraceData trace = new(MeasurementType.PIM, Unit.s, pimUnit, measurements, new(), endOfSweep: true, completeSweep: true, model.Tx1Power_dBm, model.Tx2Power_dBm);

            // The step's one Peak is repeated on every trace, with X used unchanged.
            List<Marker> markers = new()
            {
                new(id: "Peak")
                {
                    // Marker Y is in pimUnit, the same as in the swept plot.
                    Type = MarkerType.Value,
                    X = model.Peak.X,
                    Y = Units.Convert(pimUnit, model.Peak.Y, Unit.dBm, model.Tx1Power_dBm, model.Tx2Power_dBm),
                },
            };

            List<PowerMeasurement> powerMeasurements = new();

            data.Traces.Add(new(trace, markers, powerMeasurements));
        }

        return (plot, data);
    }
}
