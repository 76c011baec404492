/*
 * Keeps a set of reports in a directory on disk, together with a shared catalog of devices and
 * measurement states that the reports' test items point at by Id, and writes it all to Report.xml
 * under Root. The Add*Result methods dedupe the device, its details and the state through
 * GetOrAddDevice and GetOrAddState, render plots and CSV data into asset files named from a type
 * and timestamp via CreateAssets, and append a Test to the chosen report. RemoveItem reverses
 * this: it deletes the item's asset files and prunes catalog entries that no remaining test uses.
 * Init, OpenAsync, Clear and DeserializeAsync load or reset the in-memory lists from Root,
 * upgrading older formats on the way in, and MergeAsync folds another bundle, opened in a
 * temporary directory, into this one. Catalog and item changes made by the Add, Remove, Move and
 * Update methods stay in memory until Serialize writes Report.xml, while their asset files are
 * written or deleted at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using NodaTime;
using OxyPlot;
using OxyPlot.Wpf;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using Mirotix.Platform.Xml;

namespace Mirotix.Shared.Report.Version2
{
    public partial class Bundle
    {
        /// <summary>
        /// Format number written as the Version element by Serialize. DeserializeAsync reads
        /// versions 2 and 3 with the same code, treats 1 or a missing or unreadable Version as the
        /// old layout and converts it, and throws VersionException for any higher number.
        /// </summary>
        public static readonly int VERSION = 3;

        /// <summary>
        /// Bounding box handed to ImageUtilities.ResizeImage when AddImage builds an image
        /// thumbnail. Plot thumbnails do not use these values; CreateAssets renders them at a fixed
        /// 440 by 200.
        /// </summary>
        public static readonly int THUMBNAIL_WIDTH_PX = 210;
        public static readonly int THUMBNAIL_HEIGHT_PX = 100;
        public static readonly int LOGO_MAX_WIDTH_PX = 300;
        public static readonly int LOGO_MAX_HEIGHT_PX = 100;

        /// <summary>
        /// Axis units assumed for stored data. GetXBaseUnit picks one of them by test type, and
        /// FindPlotData stamps that unit as XUnit on every limit it builds, so limit ranges held in
        /// states must be in these units. This matches the _kHz and _m suffixes on the Add*Result
        /// parameters.
        /// </summary>
        public static readonly Unit BaseTimeUnit = Unit.TimeNanosecond;
        public static readonly Unit BaseFreqUnit = Unit.FrequencykHz;
        public static readonly Unit BaseDistUnit = Unit.DistanceMetre;

        /// <summary>
        /// Subdirectory of Root that holds thumbnails. Each thumbnail carries the same relative
        /// file name as the asset it shows, and RemoveItem and MergeAsync depend on that naming to
        /// find it.
        /// </summary>
        public static readonly string THUMBNAIL_DIR = ".thumbnail";

        /// <summary>
        /// Bundle-wide catalog shared by all reports. A Test stores the Id of a State and the Ids
        /// of DeviceDetails rather than the objects themselves, so every referenced entry must stay
        /// in these lists. GetOrAddState and GetOrAddDevice keep them free of matching duplicates,
        /// and RemoveItem prunes entries that are no longer referenced.
        /// </summary>
        public List<Device> Devices;
        public List<State> States;
        public List<Report> Reports;

        /// <summary>
        /// Directory that holds Report.xml, the asset files and the thumbnail folder. Every asset
        /// name stored in an item is relative to this directory.
        /// </summary>
        public string Root { get; private set; }
        /// <summary>
        /// Only sets Root and creates empty lists; nothing is read from or written to disk. Call
        /// Init, OpenAsync or Clear afterwards to load or create content.
        /// </summary>
        public Bundle(string root)
        {
            Root = root;
            Devices = new List<Device>();
            States = new List<State>();
            Reports = new List<Report>();
        }

        /// <summary>
        /// The first report, or null while Reports is empty, for example before Init has run.
        /// </summary>
        public Report Report
        {
            get { return Reports.FirstOrDefault(); }
        }

        /// <summary>
        /// Returns the catalog state that Matches the candidate, or adds the candidate and returns
        /// it. Callers keep only the returned Id, so when a matching state already exists the
        /// freshly built one is discarded and the new test shares the existing state's Id.
        /// </summary>
        private State GetOrAddState(State state)
        {
            var f = States.Find(s => s.Matches(state));
            if (f == null)
                States.Add(state);
            else
                state = f;
            return state;
        }

        /// <summary>
        /// Two-level dedupe. The device is matched first, then the details are matched within that
        /// device's Details. The returned DeviceDetails, not the Device, is what tests reference by
        /// Id.
        /// </summary>
        private DeviceDetails GetOrAddDevice(Device device, DeviceDetails details)
        {
            var deviceF = Devices.FirstOrDefault(d => d.Matches(device));
            if (deviceF == null)
                Devices.Add(device);
            else
                device = deviceF;

            // The details search runs in the device that ended up in the catalog. When the device
            // already existed, new details are therefore attached to the existing device's list
            // and not to the discarded candidate.
            var detailsF = device.Details.FirstOrDefault(d => d.Matches(details));
            if (detailsF == null)
                device.Details.Add(details);
            else
                details = detailsF;

            return details;
        }

        /// <summary>
        /// Maps a test type to the base unit of its x axis: time for PIM, frequency for the swept
        /// and network types, and distance for RTF, DTF and DTP. Any type not listed throws
        /// NotSupportedException, which also makes FindPlotData throw for such states.
        /// </summary>
        public static Unit GetXBaseUnit(TestType type)
        {
            switch (type)
            {
                case TestType.PIM:
                    return BaseTimeUnit;
                case TestType.SweptPIM:
                case TestType.Rx:
                case TestType.RL:
                case TestType.Tx:
                case TestType.CableLoss:
                    return BaseFreqUnit;
                case TestType.RTF:
                case TestType.DTF:
                case TestType.DTP:
                    return BaseDistUnit;
                default:
                    throw new NotSupportedException("Unsupported test type " + type.ToString());
            }
        }

        #region Adding Tests

        /// <summary>
        /// Records a fixed-frequency PIM measurement with a single pass threshold. The threshold
        /// becomes one Maximum limit on the state, and the measured values become one TestResult in
        /// the given unit.
        /// </summary>
        public Test AddPimResult(Report report, string serialNumber, string model, string softwareVersions, 
            DateTime? calDueDate, DateTime? calDate, double f1_kHz, double f2_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Mirotix.Platform.PIM.Product product, double rx_kHz, string txPort, string rxPort,
            double threshold, PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags, double? p1_dBm, double? p2_dBm, PointD? max, Unit unit, bool? pass, Guid? id = null)
        {
            // The report must already be in Reports, so an item is never attached to a report that
            // Serialize would not write. The same check opens every method here that takes a
            // report, except RemoveItem and MoveItem.
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                    new Device(serialNumber, model),
                    new DeviceDetails(softwareVersions, calDueDate, calDate));

            // The single threshold is stored as the Reference of a Maximum limit in the result
            // unit. FindPlotData later turns it into a flat line at that level, for example a
            // threshold of -150 gives Y1 = Y2 = -150.
            var limits = new List<Limit>()
                {
                    new Limit(LimitType.Maximum, unit, null, null) {Reference = threshold}
                };

            // Fixed tones are stored as zero-width ranges, for example 1800 kHz becomes
            // Range(1800, 1800). This lets PIM states use the same range lists as swept states.
            var f1Ranges = new List<Range>() { new Range(f1_kHz, f1_kHz) };
            var f2Ranges = new List<Range>() { new Range(f2_kHz, f2_kHz) };
            var rxRanges = new List<Range>() { new Range(rx_kHz, rx_kHz) };

            // Because the threshold is part of the candidate state, it is among the values that
            // Matches compares when this test looks for an existing state.
            var guid = GetOrAddState(new State(TestType.PIM, f1Ranges, f2Ranges, 
                p1SP_dBm, p2SP_dBm, txPort, band, product, rxRanges, rxPort,
                limits: limits)).Id;

            // Assets are created only when a plot is given. Plot data passed without a plot model
            // is therefore not written.
            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            // The two nulls take the calibration-time and trace-math positions that the RL, DTF
            // and Rx variants fill. A fixed PIM test stores neither.
            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, null, null,
                new List<TestResult>()
                {
                    new TestResult(unit)
                    {
                        P1_dBm = p1_dBm, 
                        P2_dBm = p2_dBm, 
                        Maximum = max,
                        Pass = pass
                    }
            }));
        }

        /// <summary>
        /// Variant that takes limit/result pairs. Item1 of each pair goes into the state's limits
        /// and Item2 into the test's results, in the same order, so the first limit lines up with
        /// the first result.
        /// </summary>
        public Test AddPimResult(
            Report report,
            string serialNumber,
            string model,
            string softwareVersions,
            DateTime? calDueDate,
            DateTime? calDate,
            double f1_kHz, 
            double f2_kHz, 
            double? p1SP_dBm, 
            double? p2SP_dBm, 
            string band, 
            Mirotix.Platform.PIM.Product product, 
            double rx_kHz, 
            string txPort, 
            string rxPort,
            PlotModel plotModel, PlotData plotData, 
            Location location, 
            DateTime time, 
            string comment, 
            List<string> tags,
            List<Tuple<Limit, TestResult>> results, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                    new Device(serialNumber, model), 
                    new DeviceDetails(softwareVersions, calDueDate, calDate));

            var f1Ranges = new List<Range>() { new Range(f1_kHz, f1_kHz) };
            var f2Ranges = new List<Range>() { new Range(f2_kHz, f2_kHz) };
            var rxRanges = new List<Range>() { new Range(rx_kHz, rx_kHz) };

            // The limits are handed over as a lazy Select over results. The State constructor
            // decides when that sequence is enumerated.
            var guid = GetOrAddState(new State(TestType.PIM, f1Ranges, f2Ranges, 
                p1SP_dBm, p2SP_dBm, txPort, band, product, rxRanges, rxPort, 
                limits: results.Select(r => r.Item1))).Id;

            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(
                new Test(
                    id ?? Guid.NewGuid(), assets, time, location, comment, 
                    tags, guid, d, null, null, results.Select(r => r.Item2)));
        }

        /// <summary>
        /// Swept PIM variant. The frequency ranges are passed to the State as the caller's lists
        /// without a copy here, so changing those lists afterwards may affect the stored state.
        /// </summary>
        public Test AddSweptPimResult(Report report, 
            string serialNumber, 
            string model,
            string softwareVersions,
            DateTime? calDueDate, DateTime? calDate, List<Range> f1Range_kHz, List<Range> f2Range_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Platform.PIM.Product product, List<Range> rxRanges_kHz, string txPort, string rxPort,
            double threshold, PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags, double? p1_dBm, double? p2_dBm, PointD? max, Unit unit, bool? pass, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var limits = new List<Limit>()
                {
                    new Limit(LimitType.Maximum, unit, null, null) { Reference = threshold }
                };

            // Same single Maximum limit as the fixed PIM variant, but with test type SweptPIM and
            // the caller's range lists.
            var guid = GetOrAddState(new State(TestType.SweptPIM, f1Range_kHz, f2Range_kHz, 
                p1SP_dBm, p2SP_dBm, txPort, band, product, rxRanges_kHz, rxPort,
                limits: limits)).Id;

            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, null, null,
                new List<TestResult>()
                {
                    new TestResult(unit)
                    {
                        P1_dBm = p1_dBm, 
                        P2_dBm = p2_dBm, 
                        Maximum = max,
                        Pass = pass
                    }
            }));
        }

        /// <summary>
        /// Swept PIM variant with limit/result pairs. Limits go to the state and results to the
        /// test, index for index.
        /// </summary>
        public Test AddSweptPimResult(
            Report report,
            string serialNumber,
            string model,
            string softwareVersions,
            DateTime? calDueDate,
            DateTime? calDate,
            List<Range> f1Range_kHz, 
            List<Range> f2Range_kHz, 
            double? p1SP_dBm, 
            double? p2SP_dBm, 
            string band,
            Mirotix.Platform.PIM.Product product, 
            List<Range> rxRanges_kHz, 
            string txPort, 
            string rxPort,
            PlotModel plotModel, PlotData plotData, 
            Location location, 
            DateTime time,
            string comment, 
            List<string> tags, 
            List<Tuple<Limit, TestResult>> results, Guid? id = null)
        {
            // Unlike the RL, Rx, Tx and cable-loss pair variants, this method does not reject an
            // empty results list.
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var guid = GetOrAddState(new State(TestType.SweptPIM, f1Range_kHz, f2Range_kHz, 
                p1SP_dBm, p2SP_dBm, txPort, band, product, rxRanges_kHz, rxPort,
                limits: results.Select(r => r.Item1))).Id;

            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, null, null, results.Select(r => r.Item2)));
        }

        /// <summary>
        /// Records a combined PIM and return-loss distance measurement. The state holds the tones,
        /// setpoints, band, product, distance and velocity factor, but no ports or limits.
        /// </summary>
        public Test AddRtfResult(
            Report report,
            string serialNumber,
            string model,
            string softwareVersions,
            DateTime? calDueDate,
            DateTime? calDate,
            Range f1Range_kHz, 
            Range f2Range_kHz, 
            double? p1SP_dBm, 
            double? p2SP_dBm, 
            string band, 
            Mirotix.Platform.PIM.Product product,
            Range rxRange_kHz, 
            double distance_m,
            double vf,
            PlotModel plotModel,
            PlotData plotData,
            Location location,
            DateTime time,
            string comment,
            List<string> tags,
            double? p1_dBm, 
            double? p2_dBm, 
            PointD? maxPim, 
            Unit pimUnit, 
            PointD? maxRl, Unit rlUnit, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            // The single ranges are wrapped in one-element lists because State keeps lists of
            // ranges.
            var f1Range = new List<Range>() { f1Range_kHz };
            var f2Range = new List<Range>() { f2Range_kHz };
            var rxRange = new List<Range>() { rxRange_kHz };

            // The positional nulls leave tx port, rx port and the two following State parameters
            // unset; distance_m and vf fill the last two positions.
            var guid = GetOrAddState(
                new State(TestType.RTF, f1Range, f2Range, 
                    p1SP_dBm, p2SP_dBm, null, band, product, rxRange, null, null, null, distance_m, vf)).Id;

            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            // The PIM result comes first and the return-loss result second. FindPlotData uses
            // Results[0].Unit when it must reparse old CSV data, so this order decides which unit
            // is used.
            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, null, null,
                new List<TestResult>()
                {
                    new TestResult(pimUnit)
                    {
                        P1_dBm = p1_dBm, 
                        P2_dBm = p2_dBm, 
                        Maximum = maxPim
                    },
                    new TestResult(rlUnit)
                    {
                        Maximum = maxRl
                    }
            }));
        }

        /// <summary>
        /// Records a return-loss sweep over one receive range, with the number of points. The state
        /// is built from named arguments and has no tones or setpoints.
        /// </summary>
        public Test AddRlResult(Report report, 
            string serialNumber,
            string model,
            string softwareVersions,
            DateTime? calDueDate,
            DateTime? calDate,
            Range rxRange_kHz, 
            int numberOfPoints,
            PlotModel plotModel,
            PlotData plotData, 
            string traceMath,
            Location location,
            DateTime time,
            string comment,
            List<string> tags,
            TimeSpan? calibrated,
            PointD? max, Unit unit, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var guid = GetOrAddState(new State(TestType.RL, null, null, 
                rxRanges: new List<Range>() { rxRange_kHz }, points: numberOfPoints)).Id;

            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            // Calibration time and trace math are stored on the Test and not on the State, so they
            // do not affect state matching.
            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, calibrated, traceMath,
                new List<TestResult>()
                {
                    new TestResult(unit)
                    {
                        Maximum = max
                    }
                }));
        }

        /// <summary>
        /// Return-loss variant with several plots and limit/result pairs. The state here carries no
        /// receive range, only the point count and the limits.
        /// </summary>
        public Test AddRlResult(Report report, 
            string serialNumber,
            string model,
            string softwareVersions,
            DateTime? calDueDate,
            DateTime? calDate,
            int numberOfPoints, 
            List<PlotModel> plotModels,
            PlotData plotData, 
            string traceMath,
            Location location,
            DateTime time,
            string comment,
            List<string> tags,
            TimeSpan? calibrated,
            List<Tuple<Limit, TestResult>> results, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            // At least one pair is required. An empty list throws before any device, state or
            // asset is added.
            if (results.Count == 0)
                throw new ArgumentException();

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var guid = GetOrAddState(new State(TestType.RL, null, null, points: numberOfPoints, 
                limits: results.Select(r => r.Item1))).Id;

            // All plot models are passed on, but CreatePlot renders only the first one.
            var assets = (plotModels != null) ? CreateAssets(plotModels, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, calibrated, traceMath, results.Select(r => r.Item2)));
        }

        /// <summary>
        /// Records a distance-to-fault trace. Distance, velocity factor, window name and optional
        /// cable loss per metre become part of the state.
        /// </summary>
        public Test AddDtfResult(
            Report report,
            string serialNumber,
            string model,
            string softwareVersions,
            DateTime? calDueDate,
            DateTime? calDate,
            Range rxRange_kHz, 
            int? numberOfPoints,
            double distance_m,
            double vf,
            string window,
            double? cableLoss_dB_per_m,
            PlotModel plotModel,
            PlotData plotData, 
            string traceMath,
            Location location,
            DateTime time,
            string comment,
            List<string> tags,
            TimeSpan? calibrated,
            PointD? max, Unit unit, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var guid = GetOrAddState(new State(TestType.DTF, null, null, 
                rxRanges: new List<Range>() { rxRange_kHz }, points: numberOfPoints, 
                distance_m: distance_m, vf: vf, window: window, cableLoss_dB_per_m: cableLoss_dB_per_m)).Id;

            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, calibrated, traceMath,
                new List<TestResult>()
                {
                    new TestResult(unit)
                    {
                        Maximum = max
                    }
                }));
        }

        /// <summary>
        /// Pair-based distance-to-fault variant that builds the same state as the single-result
        /// variant, but through an initializer followed by list appends.
        /// </summary>
        public Test AddDtfResult(
            Report report,
            string serialNumber,
            string model,
            string softwareVersions,
            DateTime? calDueDate,
            DateTime? calDate,
            Range rxRange_kHz, 
            int? numberOfPoints,
            double distance_m,
            double vf,
            string window,
            double? cableLoss_dB_per_m,
            List<PlotModel> plotModels,
            PlotData plotData, 
            string traceMath,
            Location location,
            DateTime time,
            string comment,
            List<string> tags,
            TimeSpan? calibrated,
            List<Tuple<Limit, TestResult>> results, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            // Rx_kHz and Limits are appended to below instead of being assigned. The State(type,
            // null, null) constructor must therefore leave both lists created; otherwise these
            // calls throw.
            var state = new State(TestType.DTF, null, null)
            {
                Points = numberOfPoints,
                Distance_m = distance_m,
                VF = vf,
                Window = window,
                CableLoss_dB_per_m = cableLoss_dB_per_m
            };
            state.Rx_kHz.Add(rxRange_kHz);
            // The limits are copied into the state before GetOrAddState, so they take part in
            // matching against existing states.
            state.Limits.AddRange(results.Select(r => r.Item1));
            var guid = GetOrAddState(state).Id;

            var assets = (plotModels != null) ? CreateAssets(plotModels, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, calibrated, traceMath, results.Select(r => r.Item2)));
        }

        /// <summary>
        /// Records a distance-to-PIM trace. The state mirrors AddRtfResult with test type DTP, and
        /// the test holds one result plus trace math but no calibration time.
        /// </summary>
        public Test AddDtpResult(
            Report report,
            string serialNumber,
            string model,
            string softwareVersions,
            DateTime? calDueDate,
            DateTime? calDate,
            Range f1Range_kHz, 
            Range f2Range_kHz, 
            double? p1SP_dBm, 
            double? p2SP_dBm, 
            string band, 
            Mirotix.Platform.PIM.Product product,
            Range rxRange_kHz, 
            double distance_m,
            double vf,
            PlotModel plotModel,
            PlotData plotData, 
            string traceMath,
            Location location,
            DateTime time,
            string comment,
            List<string> tags,
            PointD? max, Unit unit, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var f1Range = new List<Range>() { f1Range_kHz };
            var f2Range = new List<Range>() { f2Range_kHz };
            var rxRange = new List<Range>() { rxRange_kHz };

            var guid = GetOrAddState(
                new State(TestType.DTP, f1Range, f2Range, 
                    p1SP_dBm, p2SP_dBm, null, band, product, rxRange, null, null, null, distance_m, vf)).Id;

            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            // A null calibration time is passed, so DTP tests never carry one even though trace
            // math is kept.
            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, null, traceMath,
                new List<TestResult>()
                {
                    new TestResult(unit)
                    {
                        Maximum = max
                    }
                }));
        }

        /// <summary>
        /// Pair-based DTP variant. The limits join the same state fields that the single-result
        /// variant sets.
        /// </summary>
        public Test AddDtpResult(
            Report report,
            string serialNumber,
            string model,
            string softwareVersions,
            DateTime? calDueDate,
            DateTime? calDate,
            Range f1Range_kHz, 
            Range f2Range_kHz, 
            double? p1SP_dBm, 
            double? p2SP_dBm, 
            string band, 
            Mirotix.Platform.PIM.Product product,
            Range rxRange_kHz, 
            double distance_m,
            double vf,
            PlotModel plotModel,
            PlotData plotData, 
            string traceMath,
            Location location,
            DateTime time,
            string comment,
            List<string> tags,
            List<Tuple<Limit, TestResult>> results, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var f1Range = new List<Range>() { f1Range_kHz };
            var f2Range = new List<Range>() { f2Range_kHz };
            var rxRange = new List<Range>() { rxRange_kHz };

            var guid = GetOrAddState(
                new State(TestType.DTP, f1Range, f2Range, 
                    p1SP_dBm, p2SP_dBm, null, band, product, rxRange, null, null, null, distance_m, vf,
                    limits: results.Select(r => r.Item1))).Id;

            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, null, traceMath, results.Select(r => r.Item2)));
        }

        /// <summary>
        /// Records a receive-level sweep over one range, with the point count and step. The
        /// initializer replaces Rx_kHz with a new one-element list.
        /// </summary>
        public Test AddRxResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, Range rxRange_kHz, 
            int? numberOfPoints, double? step_kHz, PlotModel plotModel, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags, TimeSpan? calibrated,
            PointD? max, Unit unit, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var guid = GetOrAddState(new State(TestType.Rx, null, null)
            {
                Rx_kHz = new List<Range>() { rxRange_kHz },
                Points = numberOfPoints,
                Step_kHz = step_kHz
            }).Id;
            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, calibrated, traceMath, 
                new List<TestResult>()
                {
                    new TestResult(unit)
                    {
                        Maximum = max
                    }
                }));
        }

        /// <summary>
        /// Rx variant with several plots and limit/result pairs. It keeps no receive range, and an
        /// empty results list throws.
        /// </summary>
        public Test AddRxResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, int? numberOfPoints, double? step_kHz,
            List<PlotModel> plotModels, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags, TimeSpan? calibrated,
            List<Tuple<Limit, TestResult>> results, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            if (results.Count == 0)
                throw new ArgumentException();

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var guid = GetOrAddState(new State(TestType.Rx, null, null)
            {
                Points = numberOfPoints,
                Step_kHz = step_kHz,
                Limits = results.Select(r => r.Item1).ToList()
            }).Id;
            var assets = (plotModels != null) ? CreateAssets(plotModels, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, calibrated, traceMath, results.Select(r => r.Item2)));
        }

        /// <summary>
        /// Rx variant for a measurement taken with two fixed tones. The tones become zero-width
        /// ranges as in AddPimResult, and product and ports are left null.
        /// </summary>
        public Test AddRxResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, double f1_kHz, double f2_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Range rxRange_kHz,
            double step_kHz, PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags, double? p1_dBm, double? p2_dBm, PointD? max, Unit unit, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                    new Device(serialNumber, model), 
                    new DeviceDetails(softwareVersions, calDueDate, calDate));

            var f1Ranges = new List<Range>() { new Range(f1_kHz, f1_kHz) };
            var f2Ranges = new List<Range>() { new Range(f2_kHz, f2_kHz) };
            var rxRanges = new List<Range>() { rxRange_kHz };

            var guid = GetOrAddState(
                new State(TestType.Rx, f1Ranges, f2Ranges, p1SP_dBm, p2SP_dBm, null, band, null, rxRanges, null, null, step_kHz, null, null)).Id;

            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, null, null,
                new List<TestResult>()
                {
                    new TestResult(unit)
                    {
                        P1_dBm = p1_dBm, 
                        P2_dBm = p2_dBm, 
                        Maximum = max
                    }
            }));
        }

        /// <summary>
        /// Records a transmission measurement between two instruments. Each device and its details
        /// are deduped on their own, and the test lists both details Ids.
        /// </summary>
        public Test AddTxResult(Report report, 
            string serialNumber1,
            string model1,
            string softwareVersions1,
            DateTime? calDueDate1,
            DateTime? calDate1,
            string serialNumber2,
            string model2,
            string softwareVersions2,
            DateTime? calDueDate2,
            DateTime? calDate2,
            Range rxRange_kHz, 
            int numberOfPoints,
            PlotModel plotModel,
            PlotData plotData, 
            string traceMath,
            Location location,
            DateTime time,
            string comment,
            List<string> tags,
            TimeSpan? calibrated,
            PointD? max, Unit unit, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails1 = GetOrAddDevice(
                new Device(serialNumber1, model1),
                new DeviceDetails(softwareVersions1, calDueDate1, calDate1));

            var deviceDetails2 = GetOrAddDevice(
                new Device(serialNumber2, model2),
                new DeviceDetails(softwareVersions2, calDueDate2, calDate2));

            // Dedupe returns the catalog object, so two sets of arguments that Match the same
            // details yield the same reference. In that case the test would name one device twice,
            // and the method throws instead.
            if (deviceDetails1 == deviceDetails2)
                throw new ArgumentException();

            var guid = GetOrAddState(new State(TestType.Tx, null, null, 
                rxRanges: new List<Range>() { rxRange_kHz }, points: numberOfPoints)).Id;

            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            // The order is device 1 then device 2. Consumers of DeviceIds that care about
            // direction rely on this order.
            var d = new List<Guid>() { deviceDetails1.Id, deviceDetails2.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, calibrated, traceMath,
                new List<TestResult>()
                {
                    new TestResult(unit)
                    {
                        Maximum = max
                    }
                }));
        }

        /// <summary>
        /// Pair-based transmission variant. Both devices are deduped and recorded, and an empty
        /// results list throws.
        /// </summary>
        public Test AddTxResult(Report report, 
            string serialNumber1,
            string model1,
            string softwareVersions1,
            DateTime? calDueDate1,
            DateTime? calDate1,
            string serialNumber2,
            string model2,
            string softwareVersions2,
            DateTime? calDueDate2,
            DateTime? calDate2,
            int numberOfPoints,
            List<PlotModel> plotModels,
            PlotData plotData, 
            string traceMath,
            Location location,
            DateTime time,
            string comment,
            List<string> tags,
            TimeSpan? calibrated,
            List<Tuple<Limit, TestResult>> results, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            if (results.Count == 0)
                throw new ArgumentException();

            var deviceDetails1 = GetOrAddDevice(
                new Device(serialNumber1, model1),
                new DeviceDetails(softwareVersions1, calDueDate1, calDate1));

            var deviceDetails2 = GetOrAddDevice(
                new Device(serialNumber2, model2),
                new DeviceDetails(softwareVersions2, calDueDate2, calDate2));

            var guid = GetOrAddState(new State(TestType.Tx, null, null, points: numberOfPoints, limits: results.Select(r => r.Item1))).Id;
            var assets = (plotModels != null) ? CreateAssets(plotModels, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails1.Id, deviceDetails2.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, calibrated, traceMath, results.Select(r => r.Item2)));
        }

        /// <summary>
        /// Records a cable-loss sweep over one receive range. The state holds the range and the
        /// point count.
        /// </summary>
        public Test AddCableLossResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, Range rxRange_kHz,
            int numberOfPoints, PlotModel plotModel, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags, TimeSpan? calibrated,
            PointD? max, Unit unit, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var guid = GetOrAddState(new State(TestType.CableLoss, null, null, rxRanges: new List<Range>() { rxRange_kHz }, points: numberOfPoints)).Id;
            var assets = (plotModel != null) ? CreateAssets(new List<PlotModel>() { plotModel }, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, calibrated, traceMath, 
                new List<TestResult>()
                {
                    new TestResult(unit)
                    {
                        Maximum = max
                    }
                }));
        }

        /// <summary>
        /// Pair-based cable-loss variant. The state holds the point count and the limits but no
        /// range, and an empty results list throws.
        /// </summary>
        public Test AddCableLossResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, int numberOfPoints,
            List<PlotModel> plotModels, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags, TimeSpan? calibrated,
            List<Tuple<Limit, TestResult>> results, Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            if (results.Count == 0)
                throw new ArgumentException();

            var deviceDetails = GetOrAddDevice(
                new Device(serialNumber, model),
                new DeviceDetails(softwareVersions, calDueDate, calDate));

            var guid = GetOrAddState(new State(TestType.CableLoss, null, null, points: numberOfPoints, limits: results.Select(r => r.Item1))).Id;
            var assets = (plotModels != null) ? CreateAssets(plotModels, plotData, time) : null;
            var d = new List<Guid>() { deviceDetails.Id };

            return report.Items.Add(new Test(id ?? Guid.NewGuid(), assets, time, location, comment, tags, guid, d, calibrated, traceMath, results.Select(r => r.Item2)));
        }

        /// <summary>
        /// Adds a photo from a file. The file is copied or moved into Root under a generated name,
        /// its orientation is corrected in place, and a thumbnail is written under the same name in
        /// THUMBNAIL_DIR.
        /// </summary>
        public Image AddImage(
            Report report,
            string path,
            bool copy,
            Location location, 
            DateTime time, 
            string comment,
            List<string> tags,
            Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            // With copy false the source file is moved, so the caller's file no longer exists at
            // its old path afterwards.
            var destName = AddAsset(Root, path, "image", time, copy);
            var destPath = Path.Combine(Root, destName);

            // A failed orientation fix is only logged, and the image is still added as it was.
            try
            {
                ImageUtilities.FixOrientation(destPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            Dictionary<string, string> assets;
            try
            {
                // The thumbnail is built from the copied file. A failure here is logged and
                // ignored, so the item is still added, just without a thumbnail file on disk.
                var bmp = ImageUtilities.ResizeImage(destPath, THUMBNAIL_WIDTH_PX, THUMBNAIL_HEIGHT_PX, Path.GetExtension(path), 90, true, true);
                var thumbDirectory = Path.Combine(Root, THUMBNAIL_DIR);
                if (!Directory.Exists(thumbDirectory))
                    Directory.CreateDirectory(thumbDirectory);
                // Writing under destName inside THUMBNAIL_DIR is what lets RemoveItem and
                // MergeAsync locate the thumbnail from the "Image" asset name.
                File.WriteAllBytes(Path.Combine(thumbDirectory, destName), bmp);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[REPORT] Failed to create bitmap for {0}. Ignoring.\n{1}", destName, ex);
            }

            // Only the "Image" key is recorded. The thumbnail is found by naming convention and is
            // not listed as an asset.
            assets = new Dictionary<string, string>()
            {
                { "Image", destName },
            };

            var image = new Image(id ?? Guid.NewGuid(), assets, time, location, comment, tags);
            return report.Items.Add(image);
        }

        /// <summary>
        /// Adds a photo from memory. Unlike the file variant, it writes no thumbnail and does not
        /// fix orientation.
        /// </summary>
        public Image AddImage(
            Report report,
            byte[] bytes,
            string extension,
            Location location, 
            DateTime time, 
            string comment,
            List<string> tags,
            Guid? id = null)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            // Accepts the extension with or without a dot, for example "jpg" becomes ".jpg", so
            // the generated asset name gets a proper extension.
            if (!extension.StartsWith("."))
                extension = "." + extension;

            var destName = AddAsset(Root, bytes, "image", time, extension);

            var assets = new Dictionary<string, string>()
            {
                { "Image", destName },
            };

            var image = new Image(id ?? Guid.NewGuid(), assets, time, location, comment, tags);
            return report.Items.Add(image);
        }

        /// <summary>
        /// Replaces or removes a report's logo file. Passing null bytes only deletes the old logo
        /// and clears the property.
        /// </summary>
        public void SetContractorLogo(Report report, byte[] bytes, string extension)
        {
            if (!Reports.Contains(report))
                throw new ArgumentException("Cannot add to report that does not exist in this bundle");

            // The old logo is deleted first, and only when its stored name resolves inside Root. A
            // name that points outside Root is dropped from the report without touching that file.
            if (report.ContractorLogo != null)
            {
                var oldPath = ResolveInside(Root, report.ContractorLogo);
                if (oldPath != null && File.Exists(oldPath))
                    File.Delete(oldPath);
                report.ContractorLogo = null;
            }

            if (bytes != null)
            {
                // The file name depends on the report's position, so reports in one bundle do not
                // share a logo file. Index 0 gives "logo" plus the extension, and index 1 gives
                // "logo2" plus the extension. The extension is appended as given, so it needs its
                // leading dot.
                var index = Reports.IndexOf(report);
                var filename = string.Format("logo{0}{1}", (index == 0) ? "" : (index+1).ToString(), extension);
                // WriteAllBytes overwrites an existing file of the same name.
                File.WriteAllBytes(Path.Combine(Root, filename), bytes);
                report.ContractorLogo = filename;
            }
        }

        /// <summary>
        /// Renders the plot and its thumbnail and writes the CSV data, returning a map from asset
        /// key to file name relative to Root. Keys are "Plot" and, when plotData is non-null,
        /// "Data". An empty plotModels list throws inside CreatePlot.
        /// </summary>
        private Dictionary<string, string> CreateAssets(List<PlotModel> plotModels, PlotData plotData, DateTime timeStamp)
        {
            var assets = new Dictionary<string, string>();

            // The full-size plot is 1600 by 800 pixels and is saved under a "plot" name built from
            // the test time.
            var plotPath = AddPlot(Root, plotModels, timeStamp, 1600, 800);
            if (plotPath != null)
            {
                assets["Plot"] = plotPath;

                // create bitmap version for the thumbnail
                var thumbDirectory = Path.Combine(Root, THUMBNAIL_DIR);
                if (!Directory.Exists(thumbDirectory))
                    Directory.CreateDirectory(thumbDirectory);
                // The thumbnail is rendered again from the model at 440 by 200 and is not scaled
                // down from the full image. It is saved under the same relative name inside
                // THUMBNAIL_DIR.
                AddPlot(plotModels, Path.Combine(thumbDirectory, plotPath), 440, 200);
            }

            // A null plotData gives no "Data" key, and callers such as UpdateAssets then leave any
            // existing data asset as it was.
            var dataName = AddData(Root, plotData, timeStamp);
            if (dataName != null)
                assets["Data"] = dataName;

            return assets;
        }

        /// <summary>
        /// Renders the plots to PNG and stores them under targetDir with a generated "plot" name,
        /// returning that relative name.
        /// </summary>
        public static string AddPlot(string targetDir, List<PlotModel> plotModels, DateTime timeStamp, int width, int height)
        {
            var data = CreatePlot(plotModels, width, height);
            return AddAsset(targetDir, data, "plot", timeStamp, ".png");
        }

        /// <summary>
        /// Renders to an exact path, overwriting any existing file. The caller must make sure the
        /// directory exists, as CreateAssets does for the thumbnail folder.
        /// </summary>
        public static void AddPlot(List<PlotModel> plotModels, string path, int width, int height)
        {
            var data = CreatePlot(plotModels, width, height);
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// Produces PNG bytes for the first model in the list; any further models are ignored.
        /// First throws on an empty list.
        /// </summary>
        public static byte[] CreatePlot(List<PlotModel> plotModels, int width, int height)
        {
            byte[] data = null;
            var newHeight = Math.Max(height, 400);
            var newWidth = Math.Max(width, Convert.ToInt32(newHeight * ((double)width / (double)height)));

            var model = plotModels.First();
            // The shared model's Background is changed to white, and this change stays on the
            // caller's PlotModel after the export.
            model.Background = OxyColors.White;

            // create bitmap
            using (var plot = new MemoryStream())
            {
                // Exports at the requested width and height at 96 dpi on a white background.
                PngExporter.Export(model, plot, width, height, OxyColors.White, 96);
                data = plot.ToArray();
            }
            return data;
        }

        /// <summary>
        /// Returns null for null data and writes no file, so CreateAssets can skip the "Data" key.
        /// </summary>
        public static string AddData(string targetDir, PlotData data, DateTime timeStamp)
        {
            if (data == null)
                return null;
            // The CSV is ASCII-encoded. Any non-ASCII character becomes '?', and because ASCII is
            // a subset of UTF-8 the file reads back correctly with the UTF-8 decoding in
            // FindPlotData.
            return AddAsset(targetDir, Encoding.ASCII.GetBytes(data.ToCsv()), "data", timeStamp, ".csv");
        }

        /// <summary>
        /// Brings an existing file into targetDir under a generated name that keeps the source
        /// extension. A missing source throws FileNotFoundException before anything is created.
        /// </summary>
        public static string AddAsset(string targetDir, string assetPath, string assetType, DateTime timeStamp, bool copy = true)
        {
            if (!File.Exists(assetPath))
                throw new FileNotFoundException();

            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);

            var newAsset = GenerateAssetFilename(targetDir, assetType, timeStamp, Path.GetExtension(assetPath)); 
            var destinationAssetPath = Path.Combine(targetDir, newAsset);
            // Copy leaves the source in place, while Move removes it. Both fail if the destination
            // already exists.
            if (copy)
                File.Copy(assetPath, destinationAssetPath);
            else
                File.Move(assetPath, destinationAssetPath);
            return newAsset;
        }

        /// <summary>
        /// Writes bytes into targetDir under a generated name. Null bytes throw before the
        /// directory is created, and the returned name is relative to targetDir.
        /// </summary>
        public static string AddAsset(string targetDir, byte[] bytes, string assetType, DateTime timeStamp, string extension)
        {
            if (bytes == null)
                throw new ArgumentNullException();

            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);

            var newAsset = GenerateAssetFilename(targetDir, assetType, timeStamp, extension); 
            var destinationAssetPath = Path.Combine(targetDir, newAsset);
            File.WriteAllBytes(destinationAssetPath, bytes);
            return newAsset;
        }

        /// <summary>
        /// Turns a stored relative name into a full path and returns it only if it lies under
        /// baseDir, otherwise null. For example, with base /data/bundle, "plot.png" resolves to
        /// /data/bundle/plot.png, while "../x.png" resolves to /data/x.png and gives null.
        /// </summary>
        private static string ResolveInside(string baseDir, string relativePath)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator keeps sibling folders from passing the prefix test. Without
            // it, /data/bundle2/x would start with /data/bundle.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            // The prefix comparison ignores case, so a path differing from the base only in letter
            // case still counts as inside.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        /// <summary>
        /// Builds the candidate name as type, underscore, year, abbreviated month name, day,
        /// underscore, 12-hour clock hour, minutes, seconds, and the first letter of the AM/PM
        /// designator, then the extension. The result of SystemUtilities.GetNewFileName for that
        /// name in the directory is returned.
        /// </summary>
        private static string GenerateAssetFilename(string directory, string assetType, DateTime timeStamp, string extension)
        {
            var name = string.Format("{0}_{1:yyyyMMMdd_hhmmsst}{2}", assetType, timeStamp, extension);
            return SystemUtilities.GetNewFileName(directory, name);
        }

        /// <summary>
        /// Regenerates an item's plot and data assets from new models. It deletes the files being
        /// replaced and points the item at the new ones, timestamped with the current UTC time.
        /// </summary>
        public void UpdateAssets(Report report, Guid itemId, List<PlotModel> plotModels, PlotData plotData)
        {
            if (!Reports.Contains(report))
                throw new InvalidOperationException();

            // A missing item throws NullReferenceException, and a report outside the bundle throws
            // InvalidOperationException.
            var item = (from i in report.Items where i.ID == itemId select i).FirstOrDefault();
            if (item == null)
                throw new NullReferenceException();

            // This is the item's own dictionary and not a copy, so assigning into it below updates
            // the item in place.
            var oldAssetsDict = item.Assets;

            // create a new set of assets
            var newAssetsDict = CreateAssets(plotModels, plotData, DateTime.UtcNow);

            // delete each replaced asset and point the item at the new one
            foreach (var a in newAssetsDict.Keys)
            {
                // Only keys present in the new set are touched. For example, when plotData is null
                // the old "Data" entry and its file stay as they were.
                if (oldAssetsDict.ContainsKey(a))
                {
                    var oldAssetPath = ResolveInside(Root, oldAssetsDict[a]);
                    if (oldAssetPath != null && File.Exists(oldAssetPath))
                        File.Delete(oldAssetPath);
                }
                // The new file already exists by the time the old one is deleted, so the item
                // never refers to a missing file because of this loop.
                oldAssetsDict[a] = newAssetsDict[a];
            }
        }

        /// <summary>
        /// Removes an item by Id, deletes its asset files and their thumbnails, and drops catalog
        /// entries that no longer have any test. It returns false when no item has that Id.
        /// </summary>
        public bool RemoveItem(Report report, Guid id)
        {
            var item = report.Items.FirstOrDefault(i => i.ID == id);
            if (item == null)
                return false;

            // A failed Remove right after a successful lookup means the collection is
            // inconsistent, and it throws InvalidDataException.
            if (!report.Items.Remove(item))
                throw new InvalidDataException();

            if (item.Assets != null)
            {
                foreach (var a in item.Assets)
                {
                    // Entries keyed "Thumbnail" are not deleted. Every other asset loses both its
                    // file under Root and the same-named file under THUMBNAIL_DIR, each only when
                    // the path resolves inside its folder.
                    if (a.Key != "Thumbnail")
                    {
                        var path = ResolveInside(Root, a.Value);
                        if (path != null && File.Exists(path))
                            File.Delete(path);

                        var thumbPath = ResolveInside(Path.Combine(Root, THUMBNAIL_DIR), a.Value);
                        if (thumbPath != null && File.Exists(thumbPath))
                            File.Delete(thumbPath);
                    }
                }
            }

            // remove orphaned states and devices
            if (item is Test)
            {
                var test = item as Test;
                // The item has already left the report, so a count of zero means no test in any
                // report still uses the state. The search covers all reports because the catalog
                // is shared between them.
                if (FindTestsByState(test.StateId).Count == 0)
                {
                    var state = FindState(test.StateId);
                    States.Remove(state);
                }

                // Each details Id is checked separately. For a transmission test, one of the two
                // instruments can stay while the other is pruned.
                foreach (var d in test.DeviceIds)
                {
                    if (FindTestsByDeviceDetails(d).Count == 0)
                    {
                        var dd = FindDevice(d);
                        // The details entry is removed first, and the device goes only once its
                        // last details entry is gone.
                        dd.Item1.Details.Remove(dd.Item2);
                        if (dd.Item1.Details.Count == 0)
                            Devices.Remove(dd.Item1);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Moves an item to newPosition and returns its old index, or -1 if it is not found. For
        /// example, with three items, moving index 0 to 2 removes it, leaving two, then inserts it
        /// at 2, which is the end.
        /// </summary>
        public int MoveItem(Report report, Guid id, int newPosition)
        {
            var item = report.Items.FirstOrDefault(i => i.ID == id);
            if (item != null)
            {
                // Positions equal to or beyond the current count throw, so a move cannot go past
                // the last slot.
                if (newPosition >= report.Items.Count)
                    throw new IndexOutOfRangeException();

                var oldIndex = report.Items.IndexOf(item);

                report.Items.RemoveAt(oldIndex);
                report.Items.Insert(newPosition, item);

                return oldIndex;
            }
            return -1;
        }

        /// <summary>
        /// Scans every device's details and returns the owning device with the details, or null if
        /// the Id is not found.
        /// </summary>
        public Tuple<Device, DeviceDetails> FindDevice(Guid id)
        {
            foreach (var device in Devices)
                foreach (var details in device.Details)
                    if (details.Id == id)
                        return new Tuple<Device, DeviceDetails>(device, details);
            return null;
        }

        /// <summary>
        /// Returns null when no state has the Id.
        /// </summary>
        public State FindState(Guid id)
        {
            return States.FirstOrDefault(s => s.Id == id);
        }

        /// <summary>
        /// Lists tests whose StateId equals id, in the given report or, when report is null, across
        /// all reports in order. Non-test items such as images are skipped.
        /// </summary>
        public List<Test> FindTestsByState(Guid id, Report report = null)
        {
            var reports = (report != null) ? new List<Report>() { report } : Reports;
            return reports.SelectMany(r => r.Items, (r, i) => new { r, i })
                .Where(d => d.i is Test)
                .Select(d => new { d.r, t = (Test)d.i })
                .Where(d => d.t.StateId == id)
                .Select(d => d.t).ToList();
        }

        /// <summary>
        /// Same as FindTestsByState, but it matches any test whose DeviceIds contains the details
        /// Id, so a two-device test is found by either Id.
        /// </summary>
        public List<Test> FindTestsByDeviceDetails(Guid id, Report report = null)
        {
            var reports = (report != null) ? new List<Report>() { report } : Reports;
            return reports.SelectMany(r => r.Items, (r, i) => new { r, i })
                .Where(d => d.i is Test)
                .Select(d => new { d.r, t = (Test)d.i })
                .Where(d => d.t.DeviceIds.Contains(id))
                .Select(d => d.t).ToList();
        }

        /// <summary>
        /// Loads the CSV data asset of a test and attaches the state's limits as plot limits. It
        /// returns null for a non-test or missing item, a missing or unresolvable "Data" asset,
        /// data that cannot be parsed, or data without a trace.
        /// </summary>
        public PlotData FindPlotData(Report report, Guid itemId)
        {
            if (!Reports.Contains(report))
                throw new InvalidOperationException();

            var test = report.Items.Find(i => i.ID == itemId) as Test;
            if (test == null)
                return null;

            var state = FindState(test.StateId);

            if (!test.Assets.ContainsKey("Data"))
                return null;

            var csvPath = ResolveInside(Root, test.Assets["Data"]);
            if (csvPath == null || !File.Exists(csvPath))
                return null;

            // The file is read as UTF-8. This matches AddData's ASCII output and the UTF-8 rewrite
            // done during the version 1 upgrade.
            var csv = File.ReadAllText(csvPath, Encoding.UTF8);
            PlotData data;
            // The current CSV layout is tried first. If it fails, the older layout is read with
            // help from the state's type, distance and setpoints and from the first result's unit.
            try
            {
                data = PlotData.FromCsv(csv);
            }
            catch
            {
                try
                {
                    data = UpgradeUtils.ReadCsv(csv, state.TestType, test.Results[0].Unit, state.Distance_m, state.P1SP_dBm, state.P2SP_dBm);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Report.Bundle] Could not parse {0}\n{1}", csvPath, ex);
                    return null;
                }
            }

            // Only the first trace's measurement type is used to label the limits.
            var trace = data.Traces.FirstOrDefault();
            if (trace == null)
                return null;

            // Each limit is converted in state order and appended to the parsed data's limits. A
            // new Guid string names each one, so the names differ on every call.
            for (int i = 0; i < state.Limits.Count; i++)
            {
                var l = state.Limits[i];
                var d = new Mirotix.Platform.Plots.Limit(Guid.NewGuid().ToString())
                {
                    MeasurementType = trace.Data.Type,
                    XUnit = GetXBaseUnit(state.TestType),
                    YUnit = l.Unit,
                    Label = l.Name
                };

                // A limit without a range spans the whole x axis, from negative to positive
                // infinity.
                if (Range.IsNullOrEmpty(l.Range))
                {
                    d.X1 = double.NegativeInfinity;
                    d.X2 = double.PositiveInfinity;
                }
                else
                {
                    d.X1 = l.Range.Start;
                    d.X2 = l.Range.End;
                }

                // A flat limit at the reference level. A missing reference, tolerance or ripple
                // becomes 0.
                d.Y1 = d.Y2 = l.Reference ?? 0;
                d.Tolerance = l.Tolerance ?? 0;
                d.Ripple = l.Ripple ?? 0;

                // Maps the stored limit type onto the plotting library's type one to one. Any
                // other value throws NotImplementedException.
                switch (l.Type)
                {
                    case LimitType.Maximum:
                        d.Type = Mirotix.Platform.Plots.LimitType.Maximum;
                        break;
                    case LimitType.Minimum:
                        d.Type = Mirotix.Platform.Plots.LimitType.Minimum;
                        break;
                    case LimitType.Tolerance:
                        d.Type = Mirotix.Platform.Plots.LimitType.Tolerance;
                        break;
                    case LimitType.Ripple:
                        d.Type = Mirotix.Platform.Plots.LimitType.Ripple;
                        break;
                    default:
                        throw new NotImplementedException();
                }

                data.Limits.Add(d);
            }

            return data;
        }
        #endregion

        /// <summary>
        /// Prepares Root for use. An existing Report.xml is loaded unless clear is set; otherwise
        /// the directory is wiped and recreated with one empty report.
        /// </summary>
        public void Init(bool clear = false)
        {
            if (Directory.Exists(Root))
            {
                // Loading blocks on DeserializeAsync without an upgrade callback, so a version 1
                // file is converted without asking.
                if (!clear && File.Exists(Path.Combine(Root, "Report.xml")))
                {
                    DeserializeAsync().Wait();
                    return;
                }
                else
                    Directory.Delete(Root, true);
            }

            // This runs both for a missing Root and after the delete, so a clear wipes every file
            // in Root, including assets.
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Path.Combine(Root, THUMBNAIL_DIR));
            Reports.Add(new Report());
            Serialize();
        }

        /// <summary>
        /// Loads a bundle from an old .rpt file or a .zip archive into Root. It returns whether
        /// loading succeeded, and on failure, decline or exception it resets to an empty bundle.
        /// </summary>
        public async Task<bool> OpenAsync(string sourceFileName, Func<Task<bool>> upgradeCallback = null)
        {
            if (!File.Exists(sourceFileName))
                throw new FileNotFoundException("Cannot find file " + sourceFileName);

            string ext = Path.GetExtension(sourceFileName);

            bool result = false;
            try
            {
                switch (ext)
                {
                    case ".rpt":
                        {
                            // The callback lets the caller decline the upgrade. Returning false
                            // ends the method, and the finally block then resets Root.
                            if (upgradeCallback != null && !await upgradeCallback())
                                return false;
                            // Clearing the callback makes DeserializeAsync run without it, so the
                            // user is not asked a second time for the same file.
                            upgradeCallback = null;

                            if (!Directory.Exists(Root))
                                throw new DirectoryNotFoundException("Cannot find directory " + Root);

                            // Conversion writes straight into Root, so a non-empty Root throws and
                            // its files are left alone here.
                            if (Directory.EnumerateFileSystemEntries(Root).Any())
                                throw new FileLoadException("Root directory not empty");

                            // The .rpt file goes through two conversion steps, and the result is
                            // saved into Root so DeserializeAsync can read it like any other
                            // bundle.
                            var bundle = Mirotix.Shared.Report.Version1.ReportBundle.ConvertToBundle(Mirotix.Shared.Report.Original.ReportModel.Read(sourceFileName));
                            bundle.OpenDirectory = this.Root;
                            bundle.SaveBackup();

                            break;
                        }
                    // Unzip also requires an existing, empty Root. Extension matching is
                    // case-sensitive, so ".ZIP" falls through to the FormatException.
                    case ".zip":
                        Unzip(sourceFileName);
                        break;
                    default:
                        throw new FormatException("Unsupported reporting file format: " + ext);
                }

                result = await DeserializeAsync(upgradeCallback);
                return result;
            }
            finally
            {
                // On every path where loading did not succeed, including thrown exceptions, the
                // lists are emptied and Init(true) deletes and recreates Root. The exception still
                // propagates after the reset.
                if (!result)
                {
                    Devices.Clear();
                    States.Clear();
                    Reports.Clear();
                    Init(true);
                }
            }
        }

        /// <summary>
        /// Empties the catalog and reports and deletes everything in Root. With create false no
        /// Report.xml is written, so Init or DeserializeAsync would then find no saved bundle.
        /// </summary>
        public void Clear(bool create)
        {
            Devices.Clear();
            States.Clear();
            Reports.Clear();

            if (Directory.Exists(Root))
                Directory.Delete(Root, true);

            Directory.CreateDirectory(Root);

            if (create)
            {
                Reports.Add(new Report());
                Serialize();
            }
        }

        /// <summary>
        /// Writes the whole catalog and all reports to Root/Report.xml, overwriting it. A missing
        /// Root throws before any XML is built.
        /// </summary>
        public void Serialize()
        {
            if (!Directory.Exists(Root))
                throw new DirectoryNotFoundException();

            XDocument doc = new XDocument();
            doc.Add(
                new XElement("Bundle",
                    new XElement("Version", VERSION),
                    new XElement("Devices",
                        from device in Devices select device.Serialize()),
                    new XElement("States",
                        from state in States select state.Serialize()),
                    new XElement("Reports",
                        from report in Reports select report.Serialize())
                ));
            doc.Save(Path.Combine(Root, "Report.xml"));
        }

        /// <summary>
        /// Replaces the in-memory lists with the contents of Root/Report.xml. Version 1 content is
        /// converted in memory, and versions 2 and 3 are read directly.
        /// </summary>
        public async Task<bool> DeserializeAsync(Func<Task<bool>> upgradeCallback = null)
        {
            if (!Directory.Exists(Root))
                throw new DirectoryNotFoundException("Cannot find directory " + Root);

            var filePath = Path.Combine(Root, "Report.xml");
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Cannot find file " + filePath);

            XElement element;
            using (var stream = new FileStream(filePath, FileMode.Open))
            {
                XDocument doc = XDocument.Load(stream);
                element = doc.Root;
            }

            int version;
            // A missing or unreadable Version element is treated as version 1, the oldest layout.
            if (!element.Element("Version").TryConvert(out version))
                version = 1;

            switch (version)
            {
                // The version 1 conversion is not saved here. Report.xml on disk stays in the old
                // layout until Serialize is called.
                case 1:
                    {
                        if (upgradeCallback != null && !await upgradeCallback())
                            return false;

                        // The old bundle is read from Root before the current lists are cleared,
                        // so a failure while opening leaves them untouched.
                        var bundle = Mirotix.Shared.Report.Version1.ReportBundle.OpenUncompressedReport(Root);

                        Devices.Clear();
                        States.Clear();
                        Reports.Clear();

                        foreach (var oldReport in bundle.Reports)
                        {
                            var r = new Report(oldReport, Root);

                            foreach (var item in oldReport.Items)
                            {
                                if (item is Mirotix.Shared.Report.Version1.TestPoint)
                                {
                                    var test = item as Mirotix.Shared.Report.Version1.TestPoint;

                                    // Test points without a mode are treated as time-domain PIM.
                                    if (string.IsNullOrWhiteSpace(test.Mode))
                                        test.Mode = "Time";

                                    var state = GetOrAddState(new State(test.State, test));
                                    var devices = new List<DeviceDetails> { GetOrAddDevice(new Device(item.DeviceDetail.Device), new DeviceDetails(item.DeviceDetail)) };
                                    r.Items.Add(new Test(state, devices, test));
                                }
                                else if (item is Mirotix.Shared.Report.Version1.PlotImage)
                                {
                                    var plot = item as Mirotix.Shared.Report.Version1.PlotImage;

                                    TestType? testType;
                                    // Maps old plot modes to test types: "Time" to PIM, "PIM" to
                                    // SweptPIM, "Rx" to Rx, and "DTP" to RTF. Any other mode keeps
                                    // the item as a plain Plot without a state or devices.
                                    switch (plot.Mode)
                                    {
                                        case "Time":
                                            testType = TestType.PIM;
                                            break;
                                        case "PIM":
                                            testType = TestType.SweptPIM;
                                            break;
                                        case "Rx":
                                            testType = TestType.Rx;
                                            break;
                                        case "DTP":
                                            testType = TestType.RTF;
                                            break;
                                        default:
                                            testType = null;
                                            break;
                                    }

                                    if (testType == null)
                                        r.Items.Add(new Plot(plot));
                                    else
                                    {
                                        PlotData data = null;
                                        // A data file name that resolves outside Root throws
                                        // InvalidDataException and ends the whole load.
                                        var filename = ResolveInside(Root, plot.CSVFilename);
                                        if (filename == null)
                                            throw new InvalidDataException("Invalid data file name " + plot.CSVFilename);
                                        // The CSV is read as UTF-16 and rewritten in place as
                                        // UTF-8, so later FindPlotData calls read it with the
                                        // encoding they expect.
                                        var text = File.ReadAllText(filename, Encoding.Unicode);
                                        File.WriteAllText(filename, text, Encoding.UTF8);

                                        double? p1SP_dBm = null;
                                        double? p2SP_dBm = null;
                                        // A setpoint is kept only when its transmitter was enabled
                                        // and its value is above 0. Otherwise it stays null for
                                        // the CSV reader and the state.
                                        if (plot.State.Tx1Enabled && plot.State.PowerSetpoint1_dBm > 0)
                                            p1SP_dBm = plot.State.PowerSetpoint1_dBm;
                                        if (plot.State.Tx2Enabled && plot.State.PowerSetpoint2_dBm > 0)
                                            p2SP_dBm = plot.State.PowerSetpoint2_dBm;

                                        // A parse failure leaves data null, and the Test is still
                                        // created from the plot and state.
                                        try 
                                        {
                                            data = UpgradeUtils.ReadCsv(text, testType.Value, Unit.DistanceMillimetre, plot.State.RTFRange_m, p1SP_dBm, p2SP_dBm);
                                        }
                                        catch
                                        {
                                        }
                                        var state = GetOrAddState(new State(plot.State, plot, data));
                                        var deviceDetails = new List<DeviceDetails>() { GetOrAddDevice(new Device(item.DeviceDetail.Device), new DeviceDetails(item.DeviceDetail)) };

                                        r.Items.Add(new Test(state, deviceDetails, item as Mirotix.Shared.Report.Version1.PlotImage, data));
                                    }
                                }
                                else if (item is Mirotix.Shared.Report.Version1.Image)
                                {
                                    r.Items.Add(new Image(item as Mirotix.Shared.Report.Version1.Image));
                                }
                            }
                            Reports.Add(r);
                        }
                        return true;
                    }
                // Both versions share one reader.
                case 2:
                case 3:
                    {
                        // These queries are deferred. Each list's elements are parsed during its
                        // AddRange, after that list is cleared, so a parse error midway can leave
                        // Devices replaced while States or Reports are empty.
                        var devices = from d in element.Element("Devices").Elements()
                            select new Device(d);

                        var states = from s in element.Element("States").Elements()
                            select new State(s);

                        var reports = from r in element.Element("Reports").Elements()
                            select new Report(r);

                        Devices.Clear();
                        Devices.AddRange(devices);
                        States.Clear();
                        States.AddRange(states);
                        Reports.Clear();
                        Reports.AddRange(reports);
                        return true;
                    }
                default:
                    // A file newer than VERSION is refused with both numbers in the exception.
                    throw new VersionException(version, VERSION);
            }
        }

        /// <summary>
        /// Extracts an archive into Root, which must already exist and be empty. The contents are
        /// not read until DeserializeAsync runs.
        /// </summary>
        public void Unzip(string sourceFileName)
        {
            if (!Directory.Exists(Root))
                throw new DirectoryNotFoundException();

            if (Directory.EnumerateFileSystemEntries(Root).Any())
                throw new FileLoadException("Root directory not empty");

            Zipper.ExtractZip(sourceFileName, Root);
        }

        /// <summary>
        /// Packs the whole Root directory, including thumbnails and logos, into the target archive.
        /// Call Serialize first if Report.xml must reflect in-memory changes.
        /// </summary>
        public void Zip(string targetFileName)
        {
            if (!Directory.Exists(Root))
                throw new DirectoryNotFoundException();

            Zipper.CreateZip(targetFileName, Root);
        }

        /// <summary>
        /// Copies the items of one report from another bundle file into targetReport. Devices and
        /// states are deduped against this catalog, assets are copied in under new names, and the
        /// result is saved.
        /// </summary>
        public async Task MergeAsync(string sourceFileName, Report targetReport, Func<Task<bool>> upgradeCallback = null, int sourceReportIndex = 0)
        {
            if (!Reports.Contains(targetReport))
                throw new ArgumentException();

            // The source is opened in a new temporary folder named by a Guid, so its files never
            // mix with Root.
            var tempRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var tempBundle = new Bundle(tempRoot);

            // The folder is created first because OpenAsync requires an existing, empty root for
            // both .rpt and .zip files.
            Directory.CreateDirectory(tempRoot);
            try 
            {
                if (await tempBundle.OpenAsync(sourceFileName, upgradeCallback))
                {
                    // Every device details entry in the source, whether used by the chosen report
                    // or not, is deduped into this catalog and mapped from its old Id to the kept
                    // Id. If a source device has no match, the source Device object itself, with
                    // its whole Details list, joins Devices.
                    var deviceMap = tempBundle.Devices.SelectMany(device => device.Details, (device, details) => new { OldId = details.Id, NewId = GetOrAddDevice(device, details).Id }).ToDictionary(d => d.OldId, d => d.NewId);
                    // Every source state is mapped the same way. A state with no match keeps its
                    // own Id, so the map is the identity for it.
                    var stateMap = tempBundle.States.Select(state => new { OldId = state.Id, NewId = GetOrAddState(state).Id }).ToDictionary(s => s.OldId, s => s.NewId);

                    // Only the report at sourceReportIndex is merged, and an index outside the
                    // source's reports throws.
                    foreach (var item in tempBundle.Reports[sourceReportIndex].Items)
                    {
                        // The keys are copied with ToList because the loop reassigns and removes
                        // entries of the same dictionary.
                        foreach (var asset in item.Assets.Keys.ToList())
                        {
                            if (asset != "Thumbnail")
                            {
                                var path = item.Assets[asset];
                                var oldPath = ResolveInside(tempBundle.Root, path);
                                // The new name is based on the stored relative name, and Root is
                                // the directory passed for it. A source file that is missing or
                                // outside the temp folder gives no new name.
                                var newPath = (oldPath != null && File.Exists(oldPath)) ? SystemUtilities.GetNewFileName(Root, path) : null;
                                var newAssetPath = (newPath != null) ? ResolveInside(Root, newPath) : null;
                                if (newAssetPath != null)
                                {
                                    File.Copy(oldPath, newAssetPath);

                                    // The source thumbnail is found under the old name and copied
                                    // under the new name, keeping the convention that a thumbnail
                                    // shares its asset's name.
                                    var oldThumbPath = ResolveInside(Path.Combine(tempRoot, THUMBNAIL_DIR), path);
                                    if (oldThumbPath != null && File.Exists(oldThumbPath))
                                    {
                                        var newThumbDirectory = Path.Combine(Root, THUMBNAIL_DIR);
                                        var newThumbPath = ResolveInside(newThumbDirectory, newPath);
                                        if (newThumbPath != null)
                                        {
                                            if (!Directory.Exists(newThumbDirectory))
                                                Directory.CreateDirectory(newThumbDirectory);
                                            File.Copy(oldThumbPath, newThumbPath);
                                        }
                                    }

                                    // An asset that could not be copied is removed from the item,
                                    // so merged items do not refer to files absent from Root.
                                    item.Assets[asset] = newPath;
                                }
                                else
                                    item.Assets.Remove(asset);
                            }
                        }

                        var test = item as Test;
                        if (test != null)
                        {
                            // Every device and state Id on the test must be in the maps built
                            // above; an Id missing from a map throws KeyNotFoundException.
                            var newDeviceIds = test.DeviceIds.Select(id => deviceMap[id]).ToList();
                            test.DeviceIds.Clear();
                            test.DeviceIds.AddRange(newDeviceIds);

                            test.StateId = stateMap[test.StateId];
                        }

                        // The item object itself is moved into the target report. Its Id is kept,
                        // so it can equal the Id of an item already in this bundle.
                        targetReport.Items.Add(item);
                    }

                    // Saved only when the source opened successfully. A declined upgrade changes
                    // nothing and writes nothing.
                    Serialize();
                }
            }
            finally 
            {
                tempBundle = null;
                // The temporary folder is deleted whether the merge succeeded, was declined or
                // threw.
                if (Directory.Exists(tempRoot))
                    Directory.Delete(tempRoot, true);
            }
        }
        
        /// <summary>
        /// Writes a site test PDF for the report at reportIndex to fileName, creating or truncating
        /// it. Formatting options such as culture, time zone, decimals and units are passed to the
        /// PDF writer.
        /// </summary>
        public void GenerateSiteTestReport(int reportIndex, string fileName, Orientation layout, 
            CultureInfo culture, string timeZone, int decimalPlaces, 
            Dictionary<TestType, Unit> forcedUnits, Unit timeUnit, Unit freqUnit, Unit distUnit)
        {
            using (var stream = new FileStream(fileName, FileMode.Create))
            {
                var r = new PDF.SiteTestReport(this, Reports[reportIndex], layout, culture, timeZone, decimalPlaces, forcedUnits, timeUnit, freqUnit, distUnit);
                r.Write(stream);
            }
        }

        /// <summary>
        /// Same as GenerateSiteTestReport, but with the production test layout.
        /// </summary>
        public void GenerateProductionTestReport(int reportIndex, string fileName, Orientation layout, 
            CultureInfo culture, string timeZone, int decimalPlaces, 
            Dictionary<TestType, Unit> forcedUnits, Unit timeUnit, Unit freqUnit, Unit distUnit)
        {
            using (var stream = new FileStream(fileName, FileMode.Create))
            {
                var r = new PDF.ProductionTestReport(this, Reports[reportIndex], layout, culture, timeZone, decimalPlaces, forcedUnits, timeUnit, freqUnit, distUnit);
                r.Write(stream);
            }
        }
    }
}
