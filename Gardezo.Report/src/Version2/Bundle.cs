using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Xml = Gardezo.Platform.Xml;
using Gardezo.Platform;
using Gardezo.Platform.Xml;
using Gardezo.Platform.Extensions;
using Gardezo.Report.Version2.Pdf;
using Platform = Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Units;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Pim;
using Gardezo.Report.Version1;
using Gardezo.Report.Original;
using OxyPlot;

namespace Gardezo.Report.Version2
{
	public class Bundle
	{
		/// <summary>
		/// Written into the Version element by Serialize. DeserializeAsync handles 1 through 5 and
		/// throws VersionException for any other number, so raising this value needs a matching
		/// case there.
		/// </summary>
		public static readonly int VERSION = 5;
		/// <summary>
		/// Pixel box passed to ImageUtilities.ResizeImage for image thumbnails; plot thumbnails are
		/// rendered at 440x200 in CreateAssets instead.
		/// </summary>
		public static readonly int THUMBNAIL_WIDTH_PX = 210;
		public static readonly int THUMBNAIL_HEIGHT_PX = 100;
		public static readonly int LOGO_MAX_WIDTH_PX = 300;
		public static readonly int LOGO_MAX_HEIGHT_PX = 100;
		/// <summary>
		/// These three units are what GetXBaseUnit hands out per test type, and FindPlotData gives
		/// them to the plot limits it rebuilds from a state.
		/// </summary>
		public static readonly Unit BaseTimeUnit = Unit.s;
		public static readonly Unit BaseFreqUnit = Unit.MHz;
		public static readonly Unit BaseDistUnit = Unit.ft;
		/// <summary>
		/// Subdirectory of Root holding thumbnails. Each thumbnail has the same file name as its
		/// full-size asset, which is how RemoveItem and MergeAsync find it.
		/// </summary>
		public static readonly string THUMBNAIL_DIR = ".thumbnail";

		/// <summary>
		/// Four-byte archive signatures that IsZipFile compares with the first bytes of a stream,
		/// telling a zipped bundle from an uncompressed version-1 report.
		/// </summary>
		static readonly byte[] ZipSignature1 = new byte[] { 0x50, 0x4B, 0x03, 0x04 };
		static readonly byte[] ZipSignature2 = new byte[] { 0x50, 0x4B, 0x05, 0x06 };
		static readonly byte[] ZipSignature3 = new byte[] { 0x50, 0x4B, 0x07, 0x08 };

		/// <summary>
		/// Asset names in item dictionaries are stored relative to this directory, and every delete
		/// or copy checks with IsInsideDirectory that the resolved path stays under it.
		/// </summary>
		public string Root { get; private set; }
		/// <summary>
		/// Shared by all reports: a Test stores only a list of DeviceDetails Ids and one State Id,
		/// resolved later through FindDevice and FindState.
		/// </summary>
		public List<Device> Devices;
		public List<State> States;
		public List<Report> Reports;

		public static IDispatcher Dispatcher;

		/// <summary>
		/// Only sets up empty lists; nothing is read from or written to disk until Init, OpenAsync
		/// or DeserializeAsync runs.
		/// </summary>
		public Bundle(string root)
		{
			this.Root = root;
			this.Devices = new List<Device>();
			this.States = new List<State>();
			this.Reports = new List<Report>();
		}

		/// <summary>
		/// First report, or null when Reports is empty, for example after Clear(false).
		/// </summary>
		public Report Report
		{
			get { return Reports.FirstOrDefault(); }
		}

		/// <summary>
		/// Returns the stored state that Matches the argument, adding the argument only when none
		/// does. Callers must use the returned object's Id, because on a match the passed-in state
		/// and its Id are discarded; MergeAsync builds its state id map from exactly this
		/// behaviour.
		/// </summary>
		State GetOrAddState(State state)
		{
			State existingState = States.Find(x => x.Matches(state));
			if (existingState == null)
				States.Add(state);
			else
				state = existingState;

			return state;

		}

		/// <summary>
		/// Two-level lookup: first finds or adds the Device, then looks among that device's Details
		/// for a match. When the device already exists, new details are attached to the stored
		/// device, not to the argument. Returns the details, whose Id is what tests keep in
		/// DeviceIds.
		/// </summary>
		DeviceDetails GetOrAddDevice(Device device, DeviceDetails details)
		{
			Device existingDevice = Devices.FirstOrDefault(x => x.Matches(device));
			if (existingDevice == null)
				Devices.Add(device);
			else
				device = existingDevice;

			DeviceDetails existingDetails = device.Details.FirstOrDefault(x => x.Matches(details));
			if (existingDetails == null)
				device.Details.Add(details);
			else
				details = existingDetails;
			return details;
		}

		/// <summary>
		/// Example: a DTF limit gets feet as its X unit and a Tx limit gets MHz. Any other TestType
		/// value throws NotSupportedException, which FindPlotData does not catch when it rebuilds
		/// limits.
		/// </summary>
		public static Unit GetXBaseUnit(TestType type)
		{
			switch(type)
			{
				case TestType.PIM:
				case TestType.PIMFinder:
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
				{
					return BaseDistUnit;
				}


				default:
					throw new NotSupportedException("Unsupported test type " + type.ToString());
			}
		}

		#region Non-DTP PIM Result

		/// <summary>
		/// Single-tone PIM with a pass/fail threshold. Each fixed frequency becomes a zero-width
		/// Range such as Range(f1_kHz, f1_kHz), and threshold becomes one Maximum limit in unit on
		/// the state. Throws ArgumentException before touching any list when report is not in
		/// Reports. The Test uses id when given, else a new Guid, and carries one result with the
		/// measured powers, maximum and pass flag.
		/// </summary>
		public Test AddPimResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			double f1_kHz, double f2_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, double rx_kHz, string txPort, string rxPort, double threshold,
			PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags,
			double? p1_dBm, double? p2_dBm, Gardezo.Platform.PointD? max, Unit unit, bool? pass, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));

			//create limit
			List<Limit> limits = new List<Limit>
			{
				new Limit(LimitType.Maximum, unit) { Reference = threshold }
			};

			//create state
			Guid stateId = GetOrAddState(new State(type: TestType.PIM, f1Range_kHz: new List<Range> { new Range(f1_kHz, f1_kHz) }, f2Range_kHz: new List<Range> { new Range(f2_kHz, f2_kHz) },
				p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm, txPort: txPort, band: band, product: product, rxRange_kHz: new List<Range> { new Range(rx_kHz, rx_kHz) }, rxPort: rxPort, limits: limits)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			List<TestResult> results = new List<TestResult>{
				new TestResult(unit) {
					P1_dBm = p1_dBm,
					P2_dBm = p2_dBm,
					Maximum = max,
					Pass = pass
				}
			};

			// The Test is appended to report.Items only as the last step, so an exception from
			// CreateAssets leaves no test in the report, though the device details and state added
			// before it stay in their lists.
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, results: results);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Same flow as the threshold overload, but the state gets no limit and the result no Pass
		/// value.
		/// </summary>
		public Test AddPimResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			double f1_kHz, double f2_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, double rx_kHz, string txPort, string rxPort,
			PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags,
			double? p1_dBm, double? p2_dBm, Gardezo.Platform.PointD? max, Unit unit, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.PIM, f1Range_kHz: new List<Range> { new Range(f1_kHz, f1_kHz) }, f2Range_kHz: new List<Range> { new Range(f2_kHz, f2_kHz) },
				p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm, txPort: txPort, band: band, product: product, rxRange_kHz: new List<Range> { new Range(rx_kHz, rx_kHz) }, rxPort: rxPort)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, results: new List<TestResult>
			{
				new TestResult(unit)
				{
					P1_dBm = p1_dBm,
					P2_dBm = p2_dBm,
					Maximum = max
				}
			});
			report.Items.Add(test);
			return test;
		}

		#endregion

		#region DTP PIM Result

		/// <summary>
		/// Multi-limit form. Each tuple pairs a limit with its result: Item1 values go to the
		/// state's limits and Item2 values to the test's results, both in list order, so position i
		/// in one lines up with position i in the other. This overload does not reject an empty
		/// list.
		/// </summary>
		public Test AddPimResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			double f1_kHz, double f2_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, double rx_kHz, string txPort, string rxPort,
			PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags,
			List<Tuple<Limit, TestResult>> results, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.PIM, f1Range_kHz: new List<Range> { new Range(f1_kHz, f1_kHz) }, f2Range_kHz: new List<Range> { new Range(f2_kHz, f2_kHz) },
				p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm, txPort: txPort, band: band, product: product, rxRange_kHz: new List<Range> { new Range(rx_kHz, rx_kHz) }, rxPort: rxPort,
				limits: results.Select(r => r.Item1))).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds,
				results: results.Select(r => r.Item2));
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Two-instrument PIM. The front end and the transceiver are each resolved through
		/// GetOrAddDevice, and DeviceIds lists the front end first, then the transceiver; the rest
		/// matches the single-device threshold overload.
		/// </summary>
		public Test AddBpimPimResult(Report report, string frontEndSerialNumber, string frontEndModel, string frontEndSoftwareVersions, DateTime? frontEndCalDueDate,
			DateTime? frontEndCalDate, string frontEndSignature,
			string transceiverSerialNumber, string transceiverModel, string transceiverSoftwareVersions, DateTime? transceiverCalDueDate, DateTime? transceiverCalDate,
			string transceiverSignature,
			double f1_kHz, double f2_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, double rx_kHz, string txPort, string rxPort, double threshold,
			PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags,
			double? p1_dBm, double? p2_dBm, Gardezo.Platform.PointD? max, Unit unit, bool? pass, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails fDeviceDetails = GetOrAddDevice(new Device(frontEndSerialNumber, frontEndModel), new DeviceDetails(frontEndSoftwareVersions, frontEndCalDueDate, frontEndCalDate, frontEndSignature));
			DeviceDetails tDeviceDetails = GetOrAddDevice(new Device(transceiverSerialNumber, transceiverModel), new DeviceDetails(transceiverSoftwareVersions, transceiverCalDueDate, transceiverCalDate, transceiverSignature));
			List<Limit> limits = new List<Limit> { new Limit(LimitType.Maximum, unit) { Reference = threshold } };
			Guid stateId = GetOrAddState(new State(type: TestType.PIM, f1Range_kHz: new List<Range> { new Range(f1_kHz, f1_kHz) }, f2Range_kHz: new List<Range> { new Range(f2_kHz, f2_kHz) },
				p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm, txPort: txPort, band: band, product: product, rxRange_kHz: new List<Range> { new Range(rx_kHz, rx_kHz) }, rxPort: rxPort,
				limits: limits)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { fDeviceDetails.Id, tDeviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds,
				results: new List<TestResult>
				{
					new TestResult(unit)
					{
						P1_dBm = p1_dBm,
						P2_dBm = p2_dBm,
						Maximum = max,
						Pass = pass
					}
				});
			report.Items.Add(test);
			return test;
		}



		#endregion

		#region Swept PIM Result

		#region Non-DTP



		/// <summary>
		/// Swept counterpart of the threshold PIM overload. The caller's range lists go to the
		/// state as given instead of zero-width ranges, and the type is SweptPIM, so GetXBaseUnit
		/// later gives it a frequency axis.
		/// </summary>
		public Test AddSweptPimResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			List<Range> f1Range_kHz, List<Range> f2Range_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, List<Range> rxRanges_kHz, string txPort, string rxPort, double threshold,
			PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags,
			double? p1_dBm, double? p2_dBm, PointD? max, Unit unit, bool? pass, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));

			//create limit
			List<Limit> limits = new List<Limit>
			{
				new Limit(LimitType.Maximum, unit) { Reference = threshold }
			};

			//create state
			Guid stateId = GetOrAddState(new State(type: TestType.SweptPIM, f1Range_kHz: f1Range_kHz, f2Range_kHz: f2Range_kHz,
				p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm, txPort: txPort, band: band, product: product, rxRange_kHz: rxRanges_kHz, rxPort: rxPort, limits: limits)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			List<TestResult> results = new List<TestResult>{
				new TestResult(unit) {
					P1_dBm = p1_dBm,
					P2_dBm = p2_dBm,
					Maximum = max,
					Pass = pass
				}
			};

			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, results: results);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Swept variant without a limit on the state or a Pass flag on the result.
		/// </summary>
		public Test AddSweptPimResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			List<Range> f1Range_kHz, List<Range> f2Range_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, List<Range> rxRanges_kHz, string txPort, string rxPort,
			PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags,
			double? p1_dBm, double? p2_dBm, PointD? max, Unit unit, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.SweptPIM, f1Range_kHz: f1Range_kHz, f2Range_kHz: f2Range_kHz,
				p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm, txPort: txPort, band: band, product: product, rxRange_kHz: rxRanges_kHz, rxPort: rxPort)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, results: new List<TestResult>
			{
				new TestResult(unit)
				{
					P1_dBm = p1_dBm,
					P2_dBm = p2_dBm,
					Maximum = max
				}
			});
			report.Items.Add(test);
			return test;
		}
		#endregion

		#region DTP
		/// <summary>
		/// Swept multi-limit form. Limits and results are split from the tuples in the same order
		/// as in the single-tone version, and an empty list is not rejected.
		/// </summary>
		public Test AddSweptPimResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			List<Range> f1Range_kHz, List<Range> f2Range_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, List<Range> rxRanges_kHz, string txPort, string rxPort,
			PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags,
			List<Tuple<Limit, TestResult>> results, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.SweptPIM, f1Range_kHz: f1Range_kHz, f2Range_kHz: f2Range_kHz,
				p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm, txPort: txPort, band: band, product: product, rxRange_kHz: rxRanges_kHz, rxPort: rxPort,
				limits: results.Select(r => r.Item1))).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds,
				results: results.Select(r => r.Item2));
			report.Items.Add(test);
			return test;
		}


		#endregion


		/// <summary>
		/// Swept counterpart of AddBpimPimResult, again with the front-end details first in
		/// DeviceIds.
		/// </summary>
		public Test AddBpimSweptPimResult(Report report, string frontEndSerialNumber, string frontEndModel, string frontEndSoftwareVersions, DateTime? frontEndCalDueDate,
			DateTime? frontEndCalDate, string frontEndSignature,
			string transceiverSerialNumber, string transceiverModel, string transceiverSoftwareVersions, DateTime? transceiverCalDueDate, DateTime? transceiverCalDate,
			string transceiverSignature,
			List<Range> f1Range_kHz, List<Range> f2Range_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, List<Range> rxRanges_kHz, string txPort, string rxPort, double threshold,
			PlotModel plotModel, PlotData plotData, Location location, DateTime time, string comment, List<string> tags,
			double? p1_dBm, double? p2_dBm, Gardezo.Platform.PointD? max, Unit unit, bool? pass, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails fDeviceDetails = GetOrAddDevice(new Device(frontEndSerialNumber, frontEndModel), new DeviceDetails(frontEndSoftwareVersions, frontEndCalDueDate, frontEndCalDate, frontEndSignature));
			DeviceDetails tDeviceDetails = GetOrAddDevice(new Device(transceiverSerialNumber, transceiverModel), new DeviceDetails(transceiverSoftwareVersions, transceiverCalDueDate, transceiverCalDate, transceiverSignature));
			List<Limit> limits = new List<Limit> { new Limit(LimitType.Maximum, unit) { Reference = threshold } };
			Guid stateId = GetOrAddState(new State(type: TestType.SweptPIM, f1Range_kHz: f1Range_kHz, f2Range_kHz: f2Range_kHz,
				p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm, txPort: txPort, band: band, product: product, rxRange_kHz: rxRanges_kHz, rxPort: rxPort,
				limits: limits)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { fDeviceDetails.Id, tDeviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds,
				results: new List<TestResult>
				{
					new TestResult(unit)
					{
						P1_dBm = p1_dBm,
						P2_dBm = p2_dBm,
						Maximum = max,
						Pass = pass
					}
				});
			report.Items.Add(test);
			return test;
		}

		#endregion

		#region RTF Result
		/// <summary>
		/// RTF result with two results in a fixed order: index 0 is PIM in pimUnit with the drive
		/// powers, and index 1 is the RL maximum in rlUnit. FindPlotData takes Results[0].Unit as
		/// its fallback CSV unit, so it sees the PIM unit here.
		/// </summary>
		public Test AddRtfResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			string rtfSerialNumber, string rtfModel, string rtfSoftwareVersions, DateTime? rtfCalDueDate, DateTime? rtfCalDate,
			Range f1Range_kHz, Range f2Range_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, Range rxRange_kHz, double distance_m, double vf,
			PlotModel plotModel, PlotData plotData,
			Location location, DateTime time, string comment, List<string> tags,
			double? p1_dBm, double? p2_dBm, Gardezo.Platform.PointD? maxPim, Unit pimUnit, Gardezo.Platform.PointD? maxRl, Unit rlUnit, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			// The second instrument is optional. With a null or empty rtfSerialNumber no device is
			// added and DeviceIds holds only the main instrument. Its details are built without a
			// signature argument.
			DeviceDetails rtfDeviceDetails = null;
			if (!string.IsNullOrEmpty(rtfSerialNumber))
				rtfDeviceDetails = GetOrAddDevice(new Device(rtfSerialNumber, rtfModel), new DeviceDetails(rtfSoftwareVersions, rtfCalDueDate, rtfCalDate));
			List<Range> f1Ranges = new List<Range> { f1Range_kHz };
			List<Range> f2Ranges = new List<Range> { f2Range_kHz };
			List<Range> rxRanges = new List<Range> { rxRange_kHz };
			// The state keeps distance_m and vf. FindPlotData passes Distance_m to
			// UpgradeUtils.ReadCsv when the CSV needs the older reader.
			Guid stateId = GetOrAddState(new State(type: TestType.RTF, f1Range_kHz: f1Ranges, f2Range_kHz: f2Ranges, p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm,
				band: band, product: product, rxRange_kHz: rxRanges, distance_m: distance_m, vf: vf)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			if (rtfDeviceDetails != null)
				deviceIds.Add(rtfDeviceDetails.Id);
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds,
				results: new List<TestResult> {
					new TestResult(pimUnit) {
					P1_dBm = p1_dBm,
					P2_dBm = p2_dBm,
					Maximum = maxPim
				},
					new TestResult(rlUnit)
					{
						Maximum = maxRl
					}
			});
			report.Items.Add(test);
			return test;
		}

		#endregion

		#region RL Result
		/// <summary>
		/// RL over one frequency range with a point count. calibrated and traceMath go to the Test
		/// rather than the state, so tests that differ only in those two values can still share a
		/// state.
		/// </summary>
		public Test AddRlResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			Range rxRange_kHz, int numberOfPoints, PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			TimeSpan? calibrated, Gardezo.Platform.PointD? max, Unit unit, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.RL, rxRange_kHz: new List<Range> { rxRange_kHz }, points: numberOfPoints)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, calibrated: calibrated, traceMath: traceMath,
				results: new List<TestResult>{
					new TestResult(unit) {
						Maximum = max
					}
				}
			);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Multi-limit RL. An empty results list throws ArgumentException. No frequency range is
		/// put on the state, and all plot models are passed to CreateAssets, although CreatePlot
		/// renders only the first one.
		/// </summary>
		public Test AddRlResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			int numberOfPoints, List<PlotModel> plotModels, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			TimeSpan? calibrated, List<Tuple<Limit, TestResult>> results, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");
			if (results.Count == 0)
				throw new ArgumentException();

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.RL, points: numberOfPoints, limits: results.Select(r => r.Item1))).Id;

			//create test
			Dictionary<string, string> asset = plotModels != null ? CreateAssets(plotModels, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds,
				calibrated: calibrated, traceMath: traceMath, results: results.Select(r => r.Item2));
			report.Items.Add(test);
			return test;
		}
		#endregion

		#region DTF Result
		/// <summary>
		/// DTF with an optional second instrument handled as in AddRtfResult. window and
		/// cableLoss_dB_per_m are stored on the state together with distance_m and vf.
		/// </summary>
		public Test AddDtfResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			string rtfSerialNumber, string rtfModel, string rtfSoftwareVersions, DateTime? rtfCalDueDate, DateTime? rtfCalDate,
			Range rxRange_kHz, int? numberOfPoints, double distance_m, double vf, string window, double? cableLoss_dB_per_m,
			PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			TimeSpan? calibrated, Gardezo.Platform.PointD? max, Unit unit, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			DeviceDetails rtfDeviceDetails = null;
			if (!string.IsNullOrEmpty(rtfSerialNumber))
				rtfDeviceDetails = GetOrAddDevice(new Device(rtfSerialNumber, rtfModel), new DeviceDetails(rtfSoftwareVersions, rtfCalDueDate, rtfCalDate));
			Guid stateId = GetOrAddState(new State(type: TestType.DTF, rxRange_kHz: new List<Range> { rxRange_kHz }, points: numberOfPoints,
				distance_m: distance_m, vf: vf, window: window, cableLoss_dB_per_m: cableLoss_dB_per_m)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			if (rtfDeviceDetails != null)
				deviceIds.Add(rtfDeviceDetails.Id);
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, calibrated: calibrated, traceMath: traceMath,
				results: new List<TestResult>
				{
					new TestResult(unit) {
						Maximum = max
					}
				}
			);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Builds the state first and then fills its Rx_kHz and Limits lists, all before
		/// GetOrAddState, so the lookup compares the finished state rather than a bare one. This
		/// overload does not check whether results is empty.
		/// </summary>
		public Test AddDtfResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			string rtfSerialNumber, string rtfModel, string rtfSoftwareVersions, DateTime? rtfCalDueDate, DateTime? rtfCalDate,
			Range rxRange_kHz, int? numberOfPoints, double distance_m, double vf, string window, double? cableLoss_dB_per_m,
			List<PlotModel> plotModels, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			TimeSpan? calibrated, List<Tuple<Limit, TestResult>> results, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			DeviceDetails rtfDeviceDetails = null;
			if (!string.IsNullOrEmpty(rtfSerialNumber))
				rtfDeviceDetails = GetOrAddDevice(new Device(rtfSerialNumber, rtfModel), new DeviceDetails(rtfSoftwareVersions, rtfCalDueDate, rtfCalDate, signature));
			State state = new State(type: TestType.DTF, points: numberOfPoints,
				distance_m: distance_m, vf: vf, window: window, cableLoss_dB_per_m: cableLoss_dB_per_m);
			state.Rx_kHz.Add(rxRange_kHz);
			state.Limits.AddRange(results.Select(r => r.Item1));
			Guid stateId = GetOrAddState(state).Id;

			//create test
			Dictionary<string, string> asset = plotModels != null ? CreateAssets(plotModels, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			if (rtfDeviceDetails != null)
				deviceIds.Add(rtfDeviceDetails.Id);
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, calibrated: calibrated, traceMath: traceMath,
				results: results.Select(r => r.Item2)
			);
			report.Items.Add(test);
			return test;
		}
		#endregion

		#region DTP Result
		/// <summary>
		/// The DTP state carries the same fields as the RTF one (ranges, setpoints, band, product,
		/// distance_m, vf) but has type DTP, and the test holds one result with only the maximum.
		/// </summary>
		public Test AddDtpResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			string rtfSerialNumber, string rtfModel, string rtfSoftwareVersions, DateTime? rtfCalDueDate, DateTime? rtfCalDate,
			Range f1Range_kHz, Range f2Range_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, Range rxRange_kHz, double distance_m, double vf,
			PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			PointD? max, Unit unit, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			DeviceDetails rtfDeviceDetails = null;
			if (!string.IsNullOrEmpty(rtfSerialNumber))
				rtfDeviceDetails = GetOrAddDevice(new Device(rtfSerialNumber, rtfModel), new DeviceDetails(rtfSoftwareVersions, rtfCalDueDate, rtfCalDate));
			List<Range> f1Ranges = new List<Range> { f1Range_kHz };
			List<Range> f2Ranges = new List<Range> { f2Range_kHz };
			List<Range> rxRanges = new List<Range> { rxRange_kHz };
			Guid stateId = GetOrAddState(new State(type: TestType.DTP, f1Range_kHz: f1Ranges, f2Range_kHz: f2Ranges, p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm,
				band: band, product: product, rxRange_kHz: rxRanges, distance_m: distance_m, vf: vf)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			if (rtfDeviceDetails != null)
				deviceIds.Add(rtfDeviceDetails.Id);
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, traceMath: traceMath,
				results: new List<TestResult>
				{
					new TestResult(unit) {
						Maximum = max
					}
				}
			);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Multi-limit DTP. Limits go to the state and results to the test in tuple order, with the
		/// optional second instrument handled as in the single-result form.
		/// </summary>
		public Test AddDtpResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			string rtfSerialNumber, string rtfModel, string rtfSoftwareVersions, DateTime? rtfCalDueDate, DateTime? rtfCalDate,
			Range f1Range_kHz, Range f2Range_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Product product, Range rxRange_kHz, double distance_m, double vf,
			PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			List<Tuple<Limit, TestResult>> results, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			DeviceDetails rtfDeviceDetails = null;
			if (!string.IsNullOrEmpty(rtfSerialNumber))
				rtfDeviceDetails = GetOrAddDevice(new Device(rtfSerialNumber, rtfModel), new DeviceDetails(rtfSoftwareVersions, rtfCalDueDate, rtfCalDate));
			List<Range> f1Ranges = new List<Range> { f1Range_kHz };
			List<Range> f2Ranges = new List<Range> { f2Range_kHz };
			List<Range> rxRanges = new List<Range> { rxRange_kHz };
			Guid stateId = GetOrAddState(new State(type: TestType.DTP, f1Range_kHz: f1Ranges, f2Range_kHz: f2Ranges, p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm,
				band: band, product: product, rxRange_kHz: rxRanges, distance_m: distance_m, vf: vf, limits: results.Select(r => r.Item1))).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			if (rtfDeviceDetails != null)
				deviceIds.Add(rtfDeviceDetails.Id);
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, traceMath: traceMath,
				results: results.Select(r => r.Item2)
			);
			report.Items.Add(test);
			return test;
		}
		#endregion

		#region Rx Result

		/// <summary>
		/// Rx sweep. Each powerMeasurements tuple is split: the PowerMeasurement goes to the state
		/// and the double to the test, in the same order, so entry i on each side belongs together.
		/// A null list gives an empty list on both sides, never null.
		/// </summary>
		public Test AddRxResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			Range rxRange_kHz, int? numberOfPoints, double? step_kHz,
			PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			TimeSpan? calibrated, Gardezo.Platform.PointD? max, Unit unit,
			List<Tuple<PowerMeasurement, double>> powerMeasurements = null, double? offset_dB = null, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.Rx, rxRange_kHz: new List<Range> { rxRange_kHz }, points: numberOfPoints, step_kHz: step_kHz,
				powerMeasurements: (powerMeasurements != null ?
				new List<PowerMeasurement>(powerMeasurements.Select(r => r.Item1)) :
				new List<PowerMeasurement>()))).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, calibrated: calibrated, traceMath: traceMath,
				results: new List<TestResult>{
					new TestResult(unit) {
						Maximum = max
					}
				},
				powerMeasurements: (powerMeasurements != null ?
				new List<double>(powerMeasurements.Select(r => r.Item2)) :
				new List<double>()), offset_dB: offset_dB
			);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Multi-limit Rx. An empty results list throws ArgumentException. The state has no
		/// frequency range, only points, step and limits.
		/// </summary>
		public Test AddRxResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			int? numberOfPoints, double? step_kHz,
			List<PlotModel> plotModels, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			TimeSpan? calibrated, List<Tuple<Limit, TestResult>> results,
			List<Tuple<PowerMeasurement, double>> powerMeasurements = null, double? offset_dB = null, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");
			if (results.Count == 0)
				throw new ArgumentException();

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.Rx, points: numberOfPoints, step_kHz: step_kHz, limits: results.Select(r => r.Item1),
				powerMeasurements: (powerMeasurements != null ?
				new List<PowerMeasurement>(powerMeasurements.Select(r => r.Item1)) :
				new List<PowerMeasurement>()))).Id;

			//create test
			Dictionary<string, string> asset = plotModels != null ? CreateAssets(plotModels, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, calibrated: calibrated, traceMath: traceMath,
				results: results.Select(r => r.Item2),
				powerMeasurements: (powerMeasurements != null ?
				new List<double>(powerMeasurements.Select(r => r.Item2)) :
				new List<double>()), offset_dB: offset_dB
			);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Rx measured with two tones. The fixed f1 and f2 become zero-width ranges while the
		/// receive range is used as given, and step_kHz is required here but optional in the other
		/// Rx overloads.
		/// </summary>
		public Test AddRxResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			double f1_kHz, double f2_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, Range rxRange_kHz, double step_kHz,
			PlotModel plotModel, PlotData plotData,
			Location location, DateTime time, string comment, List<string> tags,
			double? p1_dBm, double? p2_dBm, Gardezo.Platform.PointD? max, Unit unit, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			List<Range> f1Ranges = new List<Range> { new Range(f1_kHz, f1_kHz) };
			List<Range> f2Ranges = new List<Range> { new Range(f2_kHz, f2_kHz) };
			List<Range> rxRanges = new List<Range> { rxRange_kHz };
			Guid stateId = GetOrAddState(new State(type: TestType.Rx, f1Range_kHz: f1Ranges, f2Range_kHz: f2Ranges, p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm,
				band: band, rxRange_kHz: rxRanges, step_kHz: step_kHz)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds,
				results: new List<TestResult>
				{
					new TestResult(unit) {
						P1_dBm = p1_dBm,
						P2_dBm = p2_dBm,
						Maximum = max
					}
				}
			);
			report.Items.Add(test);
			return test;
		}
		#endregion

		#region Tx Result

		/// <summary>
		/// Two-device Tx. Both devices are resolved first, and if the two returned details compare
		/// equal with == an ArgumentException is thrown. By then both GetOrAddDevice calls have
		/// run, so a device added by the first call stays in Devices.
		/// </summary>
		public Test AddTxResult(Report report,
			string serialNumber1, string model1, string softwareVersions1, DateTime? calDueDate1, DateTime? calDate1, string signature1,
			string serialNumber2, string model2, string softwareVersions2, DateTime? calDueDate2, DateTime? calDate2, string signature2,
			Range rxRange_kHz, int numberOfPoints,
			PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			TimeSpan? calibrated, Gardezo.Platform.PointD? max, Unit unit, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails1 = GetOrAddDevice(new Device(serialNumber1, model1), new DeviceDetails(softwareVersions1, calDueDate1, calDate1, signature1));
			DeviceDetails deviceDetails2 = GetOrAddDevice(new Device(serialNumber2, model2), new DeviceDetails(softwareVersions2, calDueDate2, calDate2, signature2));
			if (deviceDetails1 == deviceDetails2)
				throw new ArgumentException();
			Guid stateId = GetOrAddState(new State(type: TestType.Tx, rxRange_kHz: new List<Range> { rxRange_kHz }, points: numberOfPoints)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails1.Id, deviceDetails2.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, calibrated: calibrated, traceMath: traceMath,
				results: new List<TestResult>
				{
					new TestResult(unit)
					{
						Maximum = max
					}
				}
			);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Multi-limit Tx. An empty results list throws before any device is resolved, so nothing
		/// is added to Devices or States in that case.
		/// </summary>
		public Test AddTxResult(Report report,
			string serialNumber1, string model1, string softwareVersions1, DateTime? calDueDate1, DateTime? calDate1, string signature1,
			string serialNumber2, string model2, string softwareVersions2, DateTime? calDueDate2, DateTime? calDate2, string signature2,
			int numberOfPoints,
			List<PlotModel> plotModels, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			TimeSpan? calibrated, List<Tuple<Limit, TestResult>> results, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");
			if (results.Count == 0)
				throw new ArgumentException();


			//create device & state
			DeviceDetails deviceDetails1 = GetOrAddDevice(new Device(serialNumber1, model1), new DeviceDetails(softwareVersions1, calDueDate1, calDate1, signature1));
			DeviceDetails deviceDetails2 = GetOrAddDevice(new Device(serialNumber2, model2), new DeviceDetails(softwareVersions2, calDueDate2, calDate2, signature2));
			Guid stateId = GetOrAddState(new State(type: TestType.Tx, points: numberOfPoints, limits: results.Select(r => r.Item1))).Id;

			//create test
			Dictionary<string, string> asset = plotModels != null ? CreateAssets(plotModels, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails1.Id, deviceDetails2.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds,
				calibrated: calibrated, traceMath: traceMath, results: results.Select(r => r.Item2)
			);
			report.Items.Add(test);
			return test;
		}
		#endregion

		#region Cable Loss Result

		/// <summary>
		/// Cable-loss version of the range RL overload. Its state type is CableLoss, so
		/// GetXBaseUnit gives it a frequency axis.
		/// </summary>
		public Test AddCableLossResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			Range rxRange_kHz, int numberOfPoints,
			PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			TimeSpan? calibrated, Gardezo.Platform.PointD? max, Unit unit, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.CableLoss, rxRange_kHz: new List<Range> { rxRange_kHz }, points: numberOfPoints)).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, calibrated: calibrated, traceMath: traceMath,
				results: new List<TestResult>
				{
					new TestResult(unit) {
						Maximum = max
					}
				}
			);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Multi-limit cable loss. An empty results list throws before any lookup, and the state
		/// holds only points and limits.
		/// </summary>
		public Test AddCableLossResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			int numberOfPoints,
			List<PlotModel> plotModels, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			TimeSpan? calibrated, List<Tuple<Limit, TestResult>> results, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");
			if (results.Count == 0)
				throw new ArgumentException();


			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.CableLoss, points: numberOfPoints, limits: results.Select(r => r.Item1))).Id;

			//create test
			Dictionary<string, string> asset = plotModels != null ? CreateAssets(plotModels, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds,
				calibrated: calibrated, traceMath: traceMath, results: results.Select(r => r.Item2)
			);
			report.Items.Add(test);
			return test;
		}
		#endregion

		#region PIM Finder
		/// <summary>
		/// One-port PIMFinder. Only a zero-width receive range goes on the state, and offset_dB is
		/// kept on the test.
		/// </summary>
		public Test AddOnePortPIMFinderResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			double rx_kHz,
			PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			Gardezo.Platform.PointD? max, Unit unit, double? offset_dB = null, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.PIMFinder, rxRange_kHz: new List<Range> { new Range(rx_kHz, rx_kHz) })).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, traceMath: traceMath,
				results: new List<TestResult>
				{
					new TestResult(unit) {
						Maximum = max
					}
				}
			, offset_dB: offset_dB
			);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Limit variant of the one-port form. An empty results list throws ArgumentException, and
		/// the single plot model is wrapped in a list for CreateAssets.
		/// </summary>
		public Test AddOnePortPIMFinderResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calDueDate, DateTime? calDate, string signature,
			double rx_kHz,
			PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			List<Tuple<Limit, TestResult>> results, double? offset_dB = null, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");
			if (results.Count == 0)
				throw new ArgumentException();

			//create device & state
			DeviceDetails deviceDetails = GetOrAddDevice(new Device(serialNumber, model), new DeviceDetails(softwareVersions, calDueDate, calDate, signature));
			Guid stateId = GetOrAddState(new State(type: TestType.PIMFinder, rxRange_kHz: new List<Range> { new Range(rx_kHz, rx_kHz) },
				limits: results.Select(r => r.Item1))).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, traceMath: traceMath,
				results: results.Select(r => r.Item2), offset_dB: offset_dB
			);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Two-port PIMFinder. It adds the f1 and f2 tones, setpoints and band to the state, and
		/// lists device 1 before device 2.
		/// </summary>
		public Test AddTwoPortPIMFinderResult(Report report,
			string serialNumber1, string model1, string softwareVersions1, DateTime? calDueDate1, DateTime? calDate1, string signature1,
			string serialNumber2, string model2, string softwareVersions2, DateTime? calDueDate2, DateTime? calDate2, string signature2,
			double f1_kHz, double f2_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, double rx_kHz,
			PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			double? p1_dBm, double? p2_dBm, Gardezo.Platform.PointD? max, Unit unit, double? offset_dB = null, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails1 = GetOrAddDevice(new Device(serialNumber1, model1), new DeviceDetails(softwareVersions1, calDueDate1, calDate1, signature1));
			DeviceDetails deviceDetails2 = GetOrAddDevice(new Device(serialNumber2, model2), new DeviceDetails(softwareVersions2, calDueDate2, calDate2, signature2));
			Guid stateId = GetOrAddState(new State(type: TestType.PIMFinder, f1Range_kHz: new List<Range> { new Range(f1_kHz, f1_kHz) },
				f2Range_kHz: new List<Range> { new Range(f2_kHz, f2_kHz) }, p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm,
				band: band, rxRange_kHz: new List<Range> { new Range(rx_kHz, rx_kHz) })).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails1.Id, deviceDetails2.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds,
				results: new List<TestResult>
				{
					new TestResult(unit) {
						P1_dBm = p1_dBm,
						P2_dBm = p2_dBm,
						Maximum = max
					}
				},
			 offset_dB: offset_dB
			);
			report.Items.Add(test);
			return test;
		}

		/// <summary>
		/// Limit variant of the two-port form. Limits and results are split in tuple order, and an
		/// empty list is not rejected here.
		/// </summary>
		public Test AddTwoPortPIMFinderResult(Report report,
			string serialNumber1, string model1, string softwareVersions1, DateTime? calDueDate1, DateTime? calDate1, string signature1,
			string serialNumber2, string model2, string softwareVersions2, DateTime? calDueDate2, DateTime? calDate2, string signature2,
			double f1_kHz, double f2_kHz, double? p1SP_dBm, double? p2SP_dBm, string band, double rx_kHz,
			PlotModel plotModel, PlotData plotData, string traceMath,
			Location location, DateTime time, string comment, List<string> tags,
			List<Tuple<Limit, TestResult>> results, double? offset_dB = null, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			//create device & state
			DeviceDetails deviceDetails1 = GetOrAddDevice(new Device(serialNumber1, model1), new DeviceDetails(softwareVersions1, calDueDate1, calDate1, signature1));
			DeviceDetails deviceDetails2 = GetOrAddDevice(new Device(serialNumber2, model2), new DeviceDetails(softwareVersions2, calDueDate2, calDate2, signature2));
			Guid stateId = GetOrAddState(new State(type: TestType.PIMFinder, f1Range_kHz: new List<Range> { new Range(f1_kHz, f1_kHz) },
				f2Range_kHz: new List<Range> { new Range(f2_kHz, f2_kHz) }, p1SP_dBm: p1SP_dBm, p2SP_dBm: p2SP_dBm,
				band: band, rxRange_kHz: new List<Range> { new Range(rx_kHz, rx_kHz) },
				limits: results.Select(r => r.Item1))).Id;

			//create test
			Dictionary<string, string> asset = plotModel != null ? CreateAssets(new List<PlotModel> { plotModel }, plotData, time) : null;
			List<Guid> deviceIds = new List<Guid> { deviceDetails1.Id, deviceDetails2.Id };
			Test test = new Test(id ?? Guid.NewGuid(), asset, time, location, comment, tags, stateId, deviceIds, traceMath: traceMath,
				results: results.Select(r => r.Item2),
			 offset_dB: offset_dB
			);
			report.Items.Add(test);
			return test;
		}
		#endregion

		#region Image


		/// <summary>
		/// Stores an existing file as an image asset. With copy true the source stays in place;
		/// with false it is moved into Root, so the source path no longer exists afterwards. The
		/// stored name keeps the source's extension.
		/// </summary>
		public Image AddImage(Report report, string path, bool copy, Location location,
			DateTime time, string comment, IEnumerable<string> tags, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			string assetFileName = AddAsset(Root, path, "image", time, copy: copy);
			return AddImageAsset(report, assetFileName, location, time, comment, tags, id);
		}

		/// <summary>
		/// Writes raw bytes as an image. The extension may be given with or without the dot, so
		/// "jpg" and ".jpg" both give a .jpg file.
		/// </summary>
		public Image AddImage(Report report, byte[] bytes, string extension, Location location,
			DateTime time, string comment, IEnumerable<string> tags, Guid? id = null)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");
			if (!extension.StartsWith(".", StringComparison.Ordinal))
				extension = "." + extension;

			string assetFileName = AddAsset(Root, bytes, "image", time, extension);
			return AddImageAsset(report, assetFileName, location, time, comment, tags, id);
		}

		/// <summary>
		/// Shared tail of both AddImage overloads; the asset file must already be in Root under
		/// assetFileName.
		/// </summary>
		private Image AddImageAsset(Report report, string assetFileName, Location location,
			DateTime time, string comment, IEnumerable<string> tags, Guid? id)
		{
			string assetPath = Path.Combine(Root, assetFileName);
			try
			{
				// attempt to rotate image based on metadata
				ImageUtilities.FixOrientation(assetPath);
			}
			catch (Exception e)
			{
				// A failed orientation step is only logged; the image is still stored as it is.
				Console.WriteLine(e);
			}

			// Create thumbnail
			try
			{
				// The thumbnail is resized from the file after the orientation attempt, so it
				// shows the same rotation as the stored image. Any failure is logged and the image
				// item is still added, only without a thumbnail file.
				byte[] bytes = ImageUtilities.ResizeImage(assetPath, THUMBNAIL_WIDTH_PX, THUMBNAIL_HEIGHT_PX, Path.GetExtension(assetPath), 90, true, true);
				string thumbnailDir = Path.Combine(Root, THUMBNAIL_DIR);
				if (!Directory.Exists(thumbnailDir))
					Directory.CreateDirectory(thumbnailDir);
				File.WriteAllBytes(Path.Combine(thumbnailDir, assetFileName), bytes);
			}
			catch (Exception e)
			{
				Console.WriteLine("[REPORT] Failed to create bitmap for {0}. Ignoring.\n{1}", assetFileName, e);
			}

			// Images use the single key Image; RemoveItem deletes that file and the thumbnail with
			// the same name.
			Dictionary<string, string> asset = new Dictionary<string, string>
			{
				{ "Image", assetFileName }
			};

			Image image = new Image(id ?? Guid.NewGuid(), asset, time, location, comment, tags);
			report.Items.Add(image);
			return image;
		}

		/// <summary>
		/// Replaces or removes a report's logo. An existing logo file is deleted first, but only
		/// when it resolves inside Root; with null bytes ContractorLogo then stays null. The name
		/// follows the report's position: with extension ".png", index 0 gives logo.png and index 2
		/// gives logo3.png. The extension is appended as given, so it needs its leading dot.
		/// </summary>
		public void SetContractorLogo(Report report, byte[] bytes, string extension)
		{
			if (!this.Reports.Contains(report))
				throw new ArgumentException("Cannot add to report that does not exist in this bundle");

			// will delete an existing logo and override below
			if (report.ContractorLogo != null)
			{
				string logoToRemove = Path.Combine(Root, report.ContractorLogo);
				if (IsInsideDirectory(Root, logoToRemove) && File.Exists(logoToRemove))
					File.Delete(logoToRemove);
				report.ContractorLogo = null;
			}

			if (bytes != null)
			{
				int idx = this.Reports.IndexOf(report);
				string logoFileName = "logo" + (idx == 0 ? "" : (idx + 1).ToString()) + extension;
				File.WriteAllBytes(Path.Combine(this.Root, logoFileName), bytes);
				report.ContractorLogo = logoFileName;
			}
		}
		#endregion

		#region Plot
		/// <summary>
		/// Renders the full plot at 1600x800 into Root and a 440x200 thumbnail with the same file
		/// name under THUMBNAIL_DIR, then writes the CSV. The result has key Plot and, when
		/// plotData is not null, key Data. The caller's first plot model is changed, because
		/// CreatePlot sets its background to white.
		/// </summary>
		private Dictionary<string, string> CreateAssets(List<PlotModel> plotModels, PlotData plotData, DateTime timeStamp)
		{
			Dictionary<string, string> asset = new Dictionary<string, string>();
			string plotAsset = AddPlot(Root, plotModels, timeStamp, 1600, 800);
			if (plotAsset != null)
			{
				asset["Plot"] = plotAsset;

				//create thumbnail
				string thumbnailDir = Path.Combine(Root, Bundle.THUMBNAIL_DIR);
				if (!Directory.Exists(thumbnailDir))
					Directory.CreateDirectory(thumbnailDir);
				Bundle.AddPlot(plotModels, Path.Combine(thumbnailDir, plotAsset), 440, 200);
			}

			string plotDataAsset = AddData(Root, plotData, timeStamp);
			if (plotDataAsset != null)
				asset["Data"] = plotDataAsset;

			return asset;
		}

		/// <summary>
		/// Returns the generated file name relative to targetDir, not a full path.
		/// </summary>
		public static string AddPlot(string targetDir, List<PlotModel> plotModels, DateTime timeStamp, int width, int height)
		{
			byte[] bytes = CreatePlot(plotModels, width, height);
			return AddAsset(targetDir, bytes, "plot", timeStamp, ".png");
		}

		/// <summary>
		/// Writes to an exact path and overwrites it. CreateAssets uses it for thumbnails, whose
		/// name must equal the full-size asset's name.
		/// </summary>
		public static void AddPlot(List<PlotModel> plotModels, string path, int width, int height)
		{
			byte[] bytes = CreatePlot(plotModels, width, height);
			File.WriteAllBytes(path, bytes);
		}

		/// <summary>
		/// Only the first model in the list is rendered, and an empty list makes First throw
		/// InvalidOperationException. Export goes through a temporary file at 96 DPI whose bytes
		/// are read back. The temporary file is deleted even when export fails, and delete errors
		/// are ignored so they cannot replace the export exception.
		/// </summary>
		public static byte[] CreatePlot(List<PlotModel> plotModels, int width, int height)
		{
			byte[] png = null;

			var combinedModel = plotModels.First();
			combinedModel.Background = OxyColors.White;

			string tempFile = Path.GetTempFileName();
			try
			{
				OxyPlot.SkiaSharp.PngExporter.Export(combinedModel, tempFile, width, height, 96);
				png = File.ReadAllBytes(tempFile);
			}
			finally
			{
				// Do not crash on failed temporary file cleanup
				try
				{
					File.Delete(tempFile);
				}
				catch { }
			}
			return png;
		}
		#endregion

		#region Plot Data

		/// <summary>
		/// A null PlotData yields null, so CreateAssets leaves out the Data key. The CSV is encoded
		/// as ASCII, which writes any non-ASCII character as '?', and FindPlotData later reads it
		/// as UTF-8.
		/// </summary>
		public static string AddData(string targetDir, PlotData data, DateTime timeStamp)
		{
			if (data == null) return null;

			string output = data.ToCsv();
			return AddAsset(targetDir, Encoding.ASCII.GetBytes(output), "data", timeStamp, ".csv");
		}

		#endregion

		#region Asset Management

		/// <summary>
		/// Copies or moves an existing file into targetDir under a generated name and returns that
		/// name. Throws FileNotFoundException when the source is missing, and creates targetDir
		/// when needed.
		/// </summary>
		public static string AddAsset(string targetDir, string assetPath, string assetType, DateTime timeStamp, bool copy = true)
		{
			if (!File.Exists(assetPath))
				throw new FileNotFoundException();
			if (!Directory.Exists(targetDir))
				Directory.CreateDirectory(targetDir);

			string fileName = GenerateAssetFilename(targetDir, assetType, timeStamp, Path.GetExtension(assetPath));
			string pathToSave = Path.Combine(targetDir, fileName);

			if (copy)
				File.Copy(assetPath, pathToSave);
			else
				File.Move(assetPath, pathToSave);

			return fileName;
		}

		/// <summary>
		/// Byte form of AddAsset. Null bytes throw ArgumentNullException before any directory is
		/// created.
		/// </summary>
		public static string AddAsset(string targetDir, byte[] bytes, string assetType, DateTime timeStamp, string extension)
		{
			if (bytes == null)
				throw new ArgumentNullException();
			if (!Directory.Exists(targetDir))
				Directory.CreateDirectory(targetDir);

			string fileName = GenerateAssetFilename(targetDir, assetType, timeStamp, extension);
			File.WriteAllBytes(Path.Combine(targetDir, fileName), bytes);

			return fileName;
		}

		/// <summary>
		/// The name is type, date and time plus extension, formatted with the current culture: MMM
		/// is that culture's abbreviated month name, hh the 12-hour hour, and t the first letter of
		/// the AM/PM designator. Two assets of one type in the same second share this base name,
		/// and the name returned is whatever SystemUtilities.GetUniqueFileName gives back for the
		/// directory.
		/// </summary>
		private static string GenerateAssetFilename(string directory, string assetType, DateTime timeStamp, string extension)
		{
			string assetFileName = String.Format("{0}_{1:yyyyMMMdd_hhmmsst}{2}", assetType, timeStamp, extension);
			return SystemUtilities.GetUniqueFileName(directory, assetFileName);
		}

		/// <summary>
		/// Both paths are made absolute, so ".." segments are applied before comparing. The
		/// trailing separator keeps a sibling such as /data/bundle2/x from passing for root
		/// /data/bundle, and the root itself returns false. An empty baseDir means the current
		/// directory. The comparison is ordinal and so case sensitive.
		/// </summary>
		private static bool IsInsideDirectory(string baseDir, string path)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
				root += Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path);
			return full.StartsWith(root, StringComparison.Ordinal);
		}

		#endregion

		/// <summary>
		/// Regenerates the plot, thumbnail and data assets of an item, naming them with the current
		/// UTC time. For each key produced, the old file is deleted when inside Root and the key
		/// points at the new file. Keys not produced, such as Data when plotData is null, keep
		/// their old value. Throws InvalidOperationException for a foreign report and
		/// NullReferenceException for an unknown item id.
		/// </summary>
		public void UpdateAssets(Report report, Guid itemId, List<PlotModel> plotModels, PlotData plotData)
		{
			if (!this.Reports.Contains(report))
				throw new InvalidOperationException("The report was not found in the report bundle");
			var item = report.Items.Find(i => i.ID == itemId);
			if (item == null)
				throw new NullReferenceException("Report item with the given Id was not found");

			var newAssets = CreateAssets(plotModels, plotData, DateTime.UtcNow);
			foreach (string key in newAssets.Keys)
			{
				if (item.Assets.ContainsKey(key))
				{
					string oldFile = Path.Combine(Root, item.Assets[key]);
					if (IsInsideDirectory(Root, oldFile) && File.Exists(oldFile))
						File.Delete(oldFile);
				}
				item.Assets[key] = newAssets[key];
			}
		}

		#region Bundle

		/// <summary>
		/// Fills in a missing signature on stored calibration details. Only the first device with
		/// this exact serial and model is searched, and each of its details whose calibration date
		/// and due date both equal the arguments and whose signature is null or blank gets
		/// signature. Existing signatures are never overwritten, and a blank signature or unknown
		/// device changes nothing. Returns true when at least one entry was filled.
		/// </summary>
		public bool HealIpaCalSignature(string serialNumber, string modelNumber, DateTime calDue, DateTime calDate, string signature)
		{
			bool healed = false;
			Device device = Devices.FirstOrDefault(d => d.SerialNumber == serialNumber && d.Model == modelNumber);
			if (device != null && !string.IsNullOrWhiteSpace(signature))
			{
				foreach (DeviceDetails details in device.Details)
				{
					// A details entry with a null date never matches, because comparing a null
					// DateTime? with a DateTime gives false.
					if (calDate == details.CalibrationDate)
					{
						if (calDue == details.CalibrationDue)
						{
							if (string.IsNullOrWhiteSpace(details.Signature))
							{
								details.Signature = signature;
								healed = true;
								Console.WriteLine($"Healed calibrtion signature of device deatils {details.Id}");
							}

						}
					}
				}
			}
			return healed;
		}

		/// <summary>
		/// Returns false for an id not in report. The item is removed before cleanup, so the usage
		/// searches below no longer count it. Its asset files and their same-named thumbnails are
		/// deleted, skipping a Thumbnail key. For a Test, the state is dropped once no test in any
		/// report uses it, each device details once no test in any report lists it, and a device
		/// once its last details is gone.
		/// </summary>
		public bool RemoveItem(Report report, Guid id)
		{
			AbstractItem item = report.Items.FirstOrDefault(i => i.ID == id);
			if (item == null)
				return false;

			if (!report.Items.Remove(item))
				throw new InvalidDataException();

			// Cleanup assets
			if (item.Assets != null)
			{
				foreach (var pair in item.Assets)
				{
					if (pair.Key == "Thumbnail") continue;
					string pathToRemove = Path.Combine(this.Root, pair.Value);
					if (IsInsideDirectory(this.Root, pathToRemove) && File.Exists(pathToRemove))
						File.Delete(pathToRemove);

					string thumbnailToRemove = Path.Combine(this.Root, Bundle.THUMBNAIL_DIR, pair.Value);
					if (IsInsideDirectory(this.Root, thumbnailToRemove) && File.Exists(thumbnailToRemove))
						File.Delete(thumbnailToRemove);
				}
			}

			// Cleanup orphaned objects
			if (item is Test)
			{
				Test test = item as Test;

				// Remove state if unused anywhere in any report
				if (FindTestsByState(test.StateId).Count == 0)
					States.Remove(FindState(test.StateId));

				// Remove devicedetails if unused anywhere in same report
				foreach (Guid devId in test.DeviceIds)
				{
					// Remove data details objects if unused
					if (FindTestsByDeviceDetails(devId).Count == 0)
					{
						var pair = FindDevice(devId);
						pair.Item1.Details.Remove(pair.Item2);

						// Remove device if unused
						if (pair.Item1.Details.Count == 0)
							Devices.Remove(pair.Item1);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Moves an item and returns its former index, or -1 when id is not found. newPosition is
		/// the index after removal: moving the first of [A, B, C] to 2 gives [B, C, A] and returns
		/// 0. A position equal to or beyond Count throws IndexOutOfRangeException before anything
		/// changes.
		/// </summary>
		public int MoveItem(Report report, Guid id, int newPosition)
		{
			AbstractItem item = report.Items.FirstOrDefault(i => i.ID == id);
			if (item != null)
			{
				if (newPosition >= report.Items.Count)
					throw new IndexOutOfRangeException();

				int oldPosition = report.Items.IndexOf(item);
				report.Items.RemoveAt(oldPosition);
				report.Items.Insert(newPosition, item);

				return oldPosition;
			}
			return -1;
		}

		/// <summary>
		/// Linear search over every device's details. It returns the owning device together with
		/// the details, so RemoveItem can detach it, or null when no details has that id.
		/// </summary>
		public Tuple<Device, DeviceDetails> FindDevice(Guid id)
		{
			foreach (Device device in Devices)
			{
				foreach (DeviceDetails details in device.Details)
				{
					if (details.Id == id)
						return new Tuple<Device, DeviceDetails>(device, details);
				}
			}
			return null;
		}

		public State FindState(Guid id)
		{
			return States.FirstOrDefault(s => s.Id == id);
		}

		/// <summary>
		/// With a null report the search covers all reports in the bundle; a given report is
		/// searched even if it does not belong to this bundle. Items that are not Tests are
		/// skipped.
		/// </summary>
		public List<Test> FindTestsByState(Guid id, Report report = null)
		{
			List<Report> reports;
			if (report != null)
			{
				reports = new List<Report>();
				reports.Add(report);
			}
			else
			{
				reports = Reports;
			}
			return reports.SelectMany(r => r.Items, (r, i) => new { r = r, i = i })
				.Where(d => d.i is Test).Select(d => new { d, t = d.i as Test })
				.Where(d => d.t.StateId == id).Select(d => d.t).ToList();
		}

		/// <summary>
		/// Same scope rule as FindTestsByState. A test matches when its DeviceIds contains the id
		/// at any position.
		/// </summary>
		public List<Test> FindTestsByDeviceDetails(Guid id, Report report = null)
		{
			List<Report> reports;
			if (report != null)
			{
				reports = new List<Report>();
				reports.Add(report);
			}
			else
			{
				reports = Reports;
			}
			return reports.SelectMany(r => r.Items, (r, i) => new { r = r, i = i })
				.Where(d => d.i is Test).Select(d => new { d, t = d.i as Test })
				.Where(d => d.t.DeviceIds.Contains(id)).Select(d => d.t).ToList();
		}

		/// <summary>
		/// Loads the CSV behind a test's Data asset. Returns null when the item is missing or not a
		/// Test, has no Data asset, the file is absent or outside Root, both readers fail, or the
		/// data has no trace. The current format is tried first; on any exception the older reader
		/// is used with hints from the test's state and first result.
		/// </summary>
		public PlotData FindPlotData(Report report, Guid itemId)
		{
			if (!this.Reports.Contains(report))
				throw new InvalidOperationException();
			Test test = report.Items.Find(i => i.ID == itemId) as Test;
			if (test == null)
				return null;

			State dtpState = this.FindState(test.StateId);

			if (!test.Assets.ContainsKey("Data"))
				return null;

			string csvPath = Path.Combine(this.Root, test.Assets["Data"]);
			if (!IsInsideDirectory(this.Root, csvPath) || !File.Exists(csvPath))
				return null; // data is not available
			// Read as UTF-8, which covers the ASCII files AddData writes and the version-1 CSVs
			// that DeserializeAsync re-encodes to UTF-8.
			string csvText = File.ReadAllText(csvPath, Encoding.UTF8);

			PlotData plotData;
			try
			{
				plotData = PlotData.FromCsv(csvText);
			}
			catch
			{
				try
				{
					plotData = UpgradeUtils.ReadCsv(csvText, dtpState.TestType, test.Results[0].Unit, dtpState.Distance_m, dtpState.P1SP_dBm, dtpState.P2SP_dBm);
				}
				catch (Exception e)
				{
					Console.WriteLine("[Report.Bundle] Could not parse {0}\n{1}", csvPath, e);
					return null;
				}
			}


			Trace trace = plotData.Traces.FirstOrDefault();
			if (trace == null) return null;

			//if CSV file didn't contain limits force import ones from report
			if (plotData.Limits.Count == 0)
			{

				// Rebuilt limits come from the state, not the test, so every test sharing a state
				// gets the same limit lines.
				for (int i = 0; i < dtpState.Limits.Count; i++)
				{
					Limit limit = dtpState.Limits[i];
					// A new Guid string is the plot limit's identifier on each call, so repeated
					// loads give different ids.
					Gardezo.Platform.Plots.Limit pLimit = new Gardezo.Platform.Plots.Limit(Guid.NewGuid().ToString());

					pLimit.MeasurementType = trace.Data.Type;
					pLimit.XUnit = Bundle.GetXBaseUnit(dtpState.TestType);
					pLimit.YUnit = limit.Unit;
					pLimit.Label = limit.Name;

					// A limit without a range spans the whole X axis; otherwise its Start and End
					// are copied unchanged.
					if (Range.IsNullOrEmpty(limit.Range))
					{
						pLimit.X1 = Double.NegativeInfinity;
						pLimit.X2 = Double.PositiveInfinity;
					}
					else
					{
						pLimit.X1 = limit.Range.Start;
						pLimit.X2 = limit.Range.End;
					}
					// Drawn as a flat line at Reference. A null Reference, Tolerance or Ripple
					// becomes 0.
					pLimit.Y1 = pLimit.Y2 = limit.Reference.GetValueOrDefault();
					pLimit.Tolerance = limit.Tolerance.GetValueOrDefault();
					pLimit.Ripple = limit.Ripple.GetValueOrDefault();
					// Maps between the two LimitType enums by name. A value without a counterpart
					// throws NotImplementedException, which is not caught here.
					switch (limit.Type)
					{
						case Version2.LimitType.Maximum:
							pLimit.Type = Gardezo.Platform.Plots.LimitType.Maximum;
							break;

						case Version2.LimitType.Minimum:
							pLimit.Type = Gardezo.Platform.Plots.LimitType.Minimum;
							break;

						case Version2.LimitType.Tolerance:
							pLimit.Type = Gardezo.Platform.Plots.LimitType.Tolerance;
							break;

						case Version2.LimitType.Ripple:
							pLimit.Type = Gardezo.Platform.Plots.LimitType.Ripple;
							break;

						default:
							throw new NotImplementedException();

					}
					plotData.Limits.Add(pLimit);
				}
			}

			return plotData;
		}

		/// <summary>
		/// Loads the existing bundle when Report.xml is present and clear is false, blocking on
		/// DeserializeAsync, whose errors then arrive wrapped in AggregateException. Otherwise Root
		/// is deleted together with read-only files, so a Root without Report.xml is wiped even
		/// when clear is false. A fresh bundle with one empty report and a thumbnail directory is
		/// then written.
		/// </summary>
		public void Init(bool clear = false)
		{
			if (Directory.Exists(Root))
			{
				if (!clear && File.Exists(Path.Combine(Root, "Report.xml")))
				{
					DeserializeAsync().Wait();
					return;
				}
				else
					new DirectoryInfo(Root).DeleteReadOnlyRecursive();
			}

			// The lists are cleared too, so only the blank report is written, not what an earlier
			// load left in memory.
			this.Devices.Clear();
			this.States.Clear();
			this.Reports.Clear();
			Directory.CreateDirectory(Root);
			Directory.CreateDirectory(Path.Combine(Root, THUMBNAIL_DIR));
			// After a reset there is exactly one report, so Report and index 0 are valid.
			this.Reports.Add(new Report());
			this.Serialize();
		}

		/// <summary>
		/// Path form of OpenAsync: checks that the file exists, then hands an open read stream to
		/// the stream overload.
		/// </summary>
		public Task<bool> OpenAsync(string sourceFileName, Func<Task<bool>> upgradeCallback = null)
		{
			if (!File.Exists(sourceFileName))
				throw new FileNotFoundException("Cannot find file " + sourceFileName);

			using (FileStream fs = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
				return OpenAsync(fs);

		}

		/// <summary>
		/// Reads four bytes and seeks back by four, so the stream position is unchanged for
		/// whatever reads next; this is why OpenAsync requires a seekable stream. Returns true as
		/// soon as one signature matches all four bytes.
		/// </summary>
		bool IsZipFile(Stream stream)
		{
			byte[] sig = new byte[4];

			stream.Read(sig, 0, 4);
			stream.Seek(-4, System.IO.SeekOrigin.Current);

			foreach (byte[] zipSignature in new byte[][] { ZipSignature1, ZipSignature2, ZipSignature3 })
			{
				bool signatureIsZip = true;
				for (int i = 0; i < 4; i++)
				{
					if (sig[i] != zipSignature[i])
					{
						signatureIsZip = false;
						break;
					}
				}
				if (signatureIsZip)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Fills Root from a stream. A zipped bundle is extracted as it is. Anything else is
		/// treated as an uncompressed version-1 report, which the caller may refuse through
		/// upgradeCallback, and which is converted and saved into Root by the version-1 code.
		/// DeserializeAsync then loads Report.xml. Root must exist and be empty on both paths.
		/// Returns false on a refused upgrade.
		/// </summary>
		public async Task<bool> OpenAsync(Stream stream, Func<Task<bool>> upgradeCallback = null)
		{
			if (!stream.CanSeek)
				throw new ArgumentException("Stream must support seeking.", "stream");

			bool success = false;
			try
			{
				// The signature check does not consume bytes, so Unzip or ReportModel.Read starts
				// from the stream's original position.
				if (IsZipFile(stream))
					Unzip(stream);
				else
				{
					if (upgradeCallback != null && !await upgradeCallback())
						return false;

					// The caller has already agreed to this upgrade, so the callback is cleared to
					// avoid asking again when DeserializeAsync meets the version-1 data just
					// written.
					upgradeCallback = null;

					if (!Directory.Exists(Root))
						throw new DirectoryNotFoundException("Cannot find directory " + Root);
					if (Directory.EnumerateFileSystemEntries(Root).Any())
						throw new FileLoadException("Root directory not empty");

					// Uncompressed report
					Version1.ReportBundle bundle = Version1.ReportBundle.ConvertToBundle(ReportModel.Read(stream));
					bundle.OpenDirectory = Root;
					bundle.SaveBackup();
				}

				success = await DeserializeAsync(upgradeCallback);

				return success;
			}
			finally
			{
				// Init(true) clears the lists, deletes Root and writes one empty report. A failed
				// open therefore never leaves a half-loaded bundle behind.
				if (!success)
					Init(true); // Reset everything to default
			}
		}

		/// <summary>
		/// Empties the lists and recreates Root empty; with create true, one blank report is added
		/// and Report.xml is written. The thumbnail directory is not made here; CreateAssets and
		/// AddImageAsset create it when first needed.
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
		/// Writes the whole in-memory bundle to Root/Report.xml, replacing the previous file; Root
		/// must exist. These element names are the ones DeserializeAsync reads back for versions 2
		/// to 5.
		/// </summary>
		public void Serialize()
		{
			if (!Directory.Exists(Root))
				throw new DirectoryNotFoundException();

			XDocument document = new XDocument();
			document.Add(
				new XElement("Bundle",
					new XElement("Version", VERSION),
					new XElement("Devices",
						Devices.Select(device => device.Serialize())
					),
					new XElement("States",
						States.Select(state => state.Serialize())
					),
					new XElement("Reports",
						Reports.Select(report => report.Serialize())
					)
				)
			);
			document.Save(Path.Combine(Root, "Report.xml"));
		}

		/// <summary>
		/// Replaces the in-memory lists with the contents of Root/Report.xml. A missing or
		/// unreadable Version element is treated as version 1.
		/// </summary>
		public async Task<bool> DeserializeAsync(Func<Task<bool>> upgradeCallback = null)
		{
			if (!Directory.Exists(Root))
				throw new DirectoryNotFoundException("Cannot find directory " + Root);

			string xmlUri = Path.Combine(Root, "Report.xml");
			if (!File.Exists(xmlUri))
				throw new FileNotFoundException("Cannot find file " + xmlUri);
			XElement element;
			using (FileStream fs = new FileStream(xmlUri, FileMode.Open))
			{
				element = XDocument.Load(fs).Root;
			}

			int version = 0;
			if (!element.Element("Version").TryConvert(out version))
				version = 1; // assume version 1 if no version value

			switch (version)
			{
				// Version-1 upgrade. The caller may decline through upgradeCallback before
				// anything changes. The converted lists exist only in memory, and Report.xml on
				// disk keeps the old format until Serialize runs.
				case 1:
					if (upgradeCallback != null && !await upgradeCallback())
						return false;

					Gardezo.Report.Version1.ReportBundle bundle = Gardezo.Report.Version1.ReportBundle.OpenUncompressedReport(this.Root);
					this.Devices.Clear();
					this.States.Clear();
					this.Reports.Clear();
					foreach (Gardezo.Report.Version1.Report bundleReport in bundle.Reports)
					{
						Report report = new Report(bundleReport, Root);

						//add items next
						foreach (Gardezo.Report.Version1.AbstractReportItem item in bundleReport.Items)
						{
							if (item is Gardezo.Report.Version1.TestPoint)
							{
								Gardezo.Report.Version1.TestPoint tp = item as Gardezo.Report.Version1.TestPoint;

								// A test point without a mode is treated as Time, which the
								// plot-image mapping below also reads as single-tone PIM.
								if (String.IsNullOrWhiteSpace(tp.Mode))
									tp.Mode = "Time";

								State state = this.GetOrAddState(new State(tp.State, tp));
								List<DeviceDetails> details = new List<DeviceDetails>
								{
									this.GetOrAddDevice(new Device(item.DeviceDetail.Device), new DeviceDetails(item.DeviceDetail))
								};

								report.Items.Add(new Test(state, details, tp));
							}
							else if (item is Gardezo.Report.Version1.PlotImage)
							{
								Gardezo.Report.Version1.PlotImage plotImage = item as Gardezo.Report.Version1.PlotImage;

								TestType? testType;

								// Old plot modes map to test types: Time to PIM, PIM to SweptPIM,
								// Rx to Rx and DTP to RTF. Any other mode keeps the item as a
								// plain Plot without a state or devices.
								switch (plotImage.Mode)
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
								{
									report.Items.Add(new Plot(plotImage));
								}
								else
								{
									PlotData plotData = null;

									string path = System.IO.Path.Combine(this.Root, plotImage.CSVFilename);
									// A CSV name that resolves outside Root aborts the whole load
									// with InvalidDataException.
									if (!IsInsideDirectory(this.Root, path))
										throw new InvalidDataException("Invalid data file name " + plotImage.CSVFilename);
									// Version-1 CSVs are read as UTF-16 and rewritten in place as
									// UTF-8, so later reads such as FindPlotData's see UTF-8.
									string org = System.IO.File.ReadAllText(path, Encoding.Unicode);
									System.IO.File.WriteAllText(path, org, Encoding.UTF8);

									// A setpoint is kept only for an enabled transmitter with a
									// positive value. For example, Tx1 disabled with a 43 dBm
									// setpoint still gives null.
									double? p1Setpoint = null;
									double? p2Setpoint = null;
									if (plotImage.State.Tx1Enabled && plotImage.State.PowerSetpoint1_dBm > 0)
										p1Setpoint = plotImage.State.PowerSetpoint1_dBm;
									if (plotImage.State.Tx2Enabled && plotImage.State.PowerSetpoint2_dBm > 0)
										p2Setpoint = plotImage.State.PowerSetpoint2_dBm;

									//accept an incorrectly formated file
									try
									{
										// If parsing fails, plotData stays null, and the state and
										// test are still built from the image's own metadata.
										plotData = UpgradeUtils.ReadCsv(org, testType.Value, Platform.Units.Unit.ft, plotImage.State.RTFRange_m, p1Setpoint, p2Setpoint);
									}
									catch { }

									State state = this.GetOrAddState(new State(plotImage.State, plotImage, plotData));
									List<DeviceDetails> details = new List<DeviceDetails>
									{
										this.GetOrAddDevice(new Device(item.DeviceDetail.Device), new DeviceDetails(item.DeviceDetail))
									};

									report.Items.Add(new Test(state, details, item as Gardezo.Report.Version1.PlotImage, plotData));
								}
							}
							else if (item is Gardezo.Report.Version1.Image)
							{
								// Version-1 item types other than test points, plot images and
								// images are not carried over.
								report.Items.Add(new Image(item as Gardezo.Report.Version1.Image));
							}
						}

						this.Reports.Add(report);
					}
					break;

				case 2:
				case 3:
				case 4:
				case 5:
					// These selections are lazy and only run inside AddRange after the matching
					// Clear, so a constructor that throws leaves the lists partly replaced;
					// OpenAsync then resets the bundle through Init(true).
					var devices = element.Element("Devices").Elements().Select(element => new Device(element));
					var states = element.Element("States").Elements().Select(element => new State(element));
					var reports = element.Element("Reports").Elements().Select(element => new Report(element));
					this.Devices.Clear();
					this.Devices.AddRange(devices);
					this.States.Clear();
					this.States.AddRange(states);
					this.Reports.Clear();
					this.Reports.AddRange(reports);
					break;

				default:
					throw new VersionException(version, VERSION);
			}
			return true;
		}

		public void Unzip(string sourceFileName)
		{
			using (FileStream fs = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
				Unzip(fs);
		}

		/// <summary>
		/// Extracts into Root, which must exist and be empty; Init and MergeAsync create the
		/// directory before this is reached.
		/// </summary>
		public void Unzip(Stream stream)
		{
			if (!Directory.Exists(Root))
				throw new DirectoryNotFoundException();
			if (Directory.EnumerateFileSystemEntries(Root).Any())
				throw new FileLoadException("Root directory not empty");
			Zipper.ExtractZip(stream, Root);
		}

		public void Zip(string targetFileName)
		{
			using (FileStream fs = new FileStream(targetFileName, FileMode.Create, FileAccess.Write))
				Zip(fs);
		}

		/// <summary>
		/// Archives what is currently in Root, so in-memory changes are included only if Serialize
		/// ran first.
		/// </summary>
		public void Zip(Stream stream)
		{
			if (!Directory.Exists(Root))
				throw new DirectoryNotFoundException();

			Zipper.CreateZip(stream, Root);
		}

		/// <summary>
		/// Path form of MergeAsync; the file is opened read-only and passed to the stream overload.
		/// </summary>
		public Task MergeAsync(string sourceFileName, Report targetReport, Func<Task<bool>> upgradeCallback = null, int sourceReportIndex = 0, Func<Task<bool>> dutMismatchCallback = null)
		{
			using (FileStream fs = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
				return MergeAsync(fs, targetReport, upgradeCallback, sourceReportIndex, dutMismatchCallback);
		}

		/// <summary>
		/// Merges one report of another bundle into targetReport. The source is opened into a new
		/// Bundle under a fresh temporary directory, and a declined upgrade or failed open merges
		/// nothing. Report types must match. For production test reports with a different DUT
		/// serial, dutMismatchCallback decides, and a null callback allows the merge. Report.xml is
		/// rewritten at the end, and the temporary directory is always deleted.
		/// </summary>
		public async Task MergeAsync(Stream stream, Report targetReport, Func<Task<bool>> upgradeCallback = null, int sourceReportIndex = 0, Func<Task<bool>> dutMismatchCallback = null)
		{
			if (!Reports.Contains(targetReport))
				throw new ArgumentException();

			string tempRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Bundle tempBundle = new Bundle(tempRoot);
			// OpenAsync needs an existing, empty Root, so the temporary directory is created
			// before opening.
			Directory.CreateDirectory(tempRoot);

			try
			{
				if (await tempBundle.OpenAsync(stream, upgradeCallback))
				{
					if (tempBundle.Reports[sourceReportIndex].ReportType != targetReport.ReportType)
						throw new InvalidOperationException("Cannot merge these reports. Report types do not match");

					if (targetReport.ReportType == ReportType.ProductionTestReport && !string.IsNullOrEmpty(targetReport.DUTSerialNumber)
						&& !string.Equals(targetReport.DUTSerialNumber, tempBundle.Reports[sourceReportIndex].DUTSerialNumber))
					{
						if (dutMismatchCallback != null && !await dutMismatchCallback())
							return;
					}

					// Create a mapping between the existing devices with new IDs
					Dictionary<Guid, Guid> deviceMap = tempBundle.Devices.SelectMany(device => device.Details, (device, details) => new { OldId = details.Id, NewId = GetOrAddDevice(device, details).Id })
						.ToDictionary(d => d.OldId, d => d.NewId);

					// Create a mapping between the existing states with new IDs
					Dictionary<Guid, Guid> stateMap = tempBundle.States.Select(state => new { OldId = state.Id, NewId = GetOrAddState(state).Id })
						.ToDictionary(s => s.OldId, s => s.NewId);

					// Copy over the report items
					foreach (AbstractItem item in tempBundle.Reports[sourceReportIndex].Items)
					{
						// Every source device details and state has been passed through
						// GetOrAddDevice and GetOrAddState to build the id maps, so matching
						// stored objects are reused and the rest are adopted into this bundle,
						// including ones the chosen report does not use. Keys are copied to a list
						// first because the loop rewrites or removes entries.
						foreach (string key in item.Assets.Keys.ToList())
						{
							// Thumbnail keys are skipped; each thumbnail is carried along with its
							// asset below.
							if (key == "Thumbnail") continue;
							var assetFilename = item.Assets[key];
							var sourcePath = Path.Combine(tempBundle.Root, assetFilename);
							// A missing source file, or one outside the temporary root, drops the
							// key instead of failing the merge.
							var targetFile = IsInsideDirectory(tempBundle.Root, sourcePath) && File.Exists(sourcePath)
								? SystemUtilities.GetUniqueFileName(this.Root, assetFilename)
								: null;
							var destPath = targetFile != null ? Path.Combine(this.Root, targetFile) : null;
							if (destPath != null && IsInsideDirectory(this.Root, destPath))
							{
								File.Copy(sourcePath, destPath);

								// The thumbnail is looked up under the old asset name and stored
								// under the new one, keeping the same-name rule of THUMBNAIL_DIR.
								var sourcePathThumbnail = Path.Combine(tempRoot, THUMBNAIL_DIR, assetFilename);
								var destPathThumbnail = Path.Combine(this.Root, THUMBNAIL_DIR, targetFile);
								if (IsInsideDirectory(tempRoot, sourcePathThumbnail) && IsInsideDirectory(this.Root, destPathThumbnail)
									&& File.Exists(sourcePathThumbnail))
								{
									var destDir = Path.Combine(this.Root, THUMBNAIL_DIR);
									if (!Directory.Exists(destDir))
										Directory.CreateDirectory(destDir);
									File.Copy(sourcePathThumbnail, destPathThumbnail);
								}

								item.Assets[key] = targetFile;
							}
							else
							{
								item.Assets.Remove(key);
							}
						}
						if (item is Test)
						{
							Test test = item as Test;

							// Update device IDs with new mapping
							List<Guid> devices = test.DeviceIds.Select(id => deviceMap[id]).ToList();
							// Device and state ids are remapped through the maps built earlier; an
							// id that is not in the source bundle's own lists throws
							// KeyNotFoundException.
							test.DeviceIds.Clear();
							test.DeviceIds.AddRange(devices);

							// Update states with new mapping
							test.StateId = stateMap[test.StateId];
						}

						// The item object itself moves into targetReport and keeps its Guid.
						targetReport.Items.Add(item);
					}

					Serialize();
				}
			}
			finally
			{
				tempBundle = null;

				if (Directory.Exists(tempRoot))
					Directory.Delete(tempRoot, true);
			}
		}
		#endregion

		#region Report

		/// <summary>
		/// Convenience overload that packs culture, time zone, decimal places and units into
		/// FormatOptions.
		/// </summary>
		public void GenerateSiteTestReport(int reportIndex, string fileName, Orientation layout, CultureInfo culture,
			string timeZone, int decimalPlaces, Dictionary<TestType, Gardezo.Platform.Units.Unit> forcedUnits,
			Gardezo.Platform.Units.Unit timeUnit, Gardezo.Platform.Units.Unit freqUnit, Gardezo.Platform.Units.Unit distUnit)
		{
			var formatOption = new FormatOptions
			{
				Culture = culture,
				TimeZone = timeZone,
				DecimalPlaces = decimalPlaces,
				TimeUnit = timeUnit,
				FrequencyUnit = freqUnit,
				DistanceUnit = distUnit
			};

			GenerateSiteTestReport(reportIndex, fileName, layout, forcedUnits, formatOption);
		}

		/// <summary>
		/// Creates or overwrites fileName and writes the SiteTestReport built for
		/// Reports[reportIndex] into it.
		/// </summary>
		public void GenerateSiteTestReport(int reportIndex, string fileName, Orientation layout, Dictionary<TestType, Gardezo.Platform.Units.Unit> forcedUnits, FormatOptions format)
		{
			using (FileStream fs = new FileStream(fileName, FileMode.Create))
				new SiteTestReport(this, this.Reports[reportIndex], layout, forcedUnits, format).Write(fs);
		}

		/// <summary>
		/// Passes the settings straight to ProductionTestReport; distUnit defaults to kilometres,
		/// and a null rfPowerUnit is passed on as null.
		/// </summary>
		public void GenerateProductionTestReport(int reportIndex, string fileName, Orientation layout, CultureInfo culture,
			string timeZone, int decimalPlaces, Dictionary<TestType, Gardezo.Platform.Units.Unit> forcedUnits,
			Gardezo.Platform.Units.Unit timeUnit, Gardezo.Platform.Units.Unit freqUnit, Gardezo.Platform.Units.Unit distUnit = Gardezo.Platform.Units.Unit.kilometre,
			Gardezo.Platform.Units.Unit? rfPowerUnit = null)
		{
			using (FileStream fs = new FileStream(fileName, FileMode.Create))
				new ProductionTestReport(this, this.Reports[reportIndex], layout, culture, timeZone, decimalPlaces, forcedUnits, timeUnit, freqUnit, distUnit, rfPowerUnit)
					.Write(fs);
		}

		#endregion
	}
}
