/*
 * Keeps one report bundle, rooted at the app's report directory, open for the app and mirrors its
 * report items as an observable collection of ReportItemModel wrappers. Opening, merging and
 * clearing change the same Bundle instance in place and then rebuild ItemModels through
 * RefreshBundle, which raises ItemModelsChanged. Recording, deleting and tag edits change the
 * items directly and serialize the bundle at once, so the on-disk report follows each edit.
 * RecordResult turns a live trace, its devices, valid limit results and power measurements into
 * one report item of the matching measurement type. Saving and PDF generation first copy
 * contractor details from the app state into the report, serialize, then zip or render. Failures
 * while loading or merging become notifications instead of propagating to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.Report.Version2;
using Gardezo.Report.Version2.Pdf;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Notifications;
using Directory = System.IO.Directory;
using Range = Gardezo.Platform.Range;
using PowerMeasurement = Gardezo.Report.Version2.PowerMeasurement;
using Limit = Gardezo.Report.Version2.Limit;
using TestResult = Gardezo.Report.Version2.TestResult;
using PlotModel = OxyPlot.PlotModel;
using MeasurementType = Gardezo.Platform.MeasurementType;

namespace Gardezo.UnifyShared.Models
{
	[Preserve(AllMembers = true)]
	public class ReportModel : ObservableObject
	{
		/// <summary>
		/// The single bundle this model works on; OpenAsync, MergeAsync and Clear mutate this
		/// instance rather than replacing it, so anything holding the Bundle reference keeps seeing
		/// current data.
		/// </summary>
		private Bundle                       m_bundle;
		/// <summary>
		/// Starts empty so that the first ItemModels assignment from the constructor reports an
		/// empty, non-null collection as the old items.
		/// </summary>
		private ObservableCollection<ReportItemModel> m_itemModels = new ObservableCollection<ReportItemModel>();

		/// <summary>
		/// Loads whatever report is already in the report directory; if Init throws, the failure is
		/// reported as a notification and the bundle is cleared, so construction itself does not
		/// throw for a damaged report.
		/// </summary>
		public ReportModel()
		{
			Bundle bundle = new Bundle(AppResources.ReportDirectory);
			try
			{
				bundle.Init(false);				
			}
			catch (Exception ex)
			{
				AppResources.NotificationManager.AddSystemExceptonNotification(ex);
				bundle.Clear(true);
			}
			// For every device whose model starts with "iVA", ignoring case, each detail's
			// CalibrationDue is set to null; OpenAsync applies the same step after loading another
			// report.
			bundle.Devices.Where(d =>
								 d.Model.StartsWith("iVA",
													StringComparison.InvariantCultureIgnoreCase)).ToList()
				  .ForEach(iva =>
						   iva.Details.ForEach(detail => { detail.CalibrationDue = null; }));
			// Assigned through the property, not the field, so the setter also builds ItemModels
			// from the loaded report items.
			Bundle = bundle;
		}

		public Bundle Bundle
		{
			get => m_bundle;
			// Setting a new bundle always rebuilds ItemModels from Bundle.Report.Items, which
			// raises ItemModelsChanged with the previous collection as oldItems.
			protected set
			{
				Set(ref m_bundle, value);
				// Each item is wrapped in a new ReportItemModel that holds the bundle as well, so
				// models made before a replacement are not reused.
				ItemModels = new ObservableCollection<ReportItemModel>(Bundle.Report.Items.Select(item => new ReportItemModel(item, Bundle)));
			}
		}

		[Preserve(AllMembers = true)]
		public delegate void ItemModelsChangedHandler(ReportModel sender, ObservableCollection<ReportItemModel> oldItems, ObservableCollection<ReportItemModel> newItems);

		/// <summary>
		/// Occurs when the contents of the ItemModels collection changes.
		/// The event is not raised, however, if individual items in the collection change.
		/// Note that handlers of this event will generally want to detach from any event
		/// handlers that they have added on the items in the oldItems collection (assuming
		/// oldItems is not null).
		/// </summary>
		public event ItemModelsChangedHandler ItemModelsChanged;

		public ObservableCollection<ReportItemModel> ItemModels
		{
			get => m_itemModels;
			// Hands out the previous collection to ItemModelsChanged handlers after the field is
			// updated, so they can detach from the old items while attaching to the new ones.
			protected set
			{
				ObservableCollection<ReportItemModel> oldItems = m_itemModels;
				Set(ref m_itemModels, value);
				// The event fires even when value is the same instance as before; ReplaceTag
				// relies on this to announce in-place tag changes.
				ItemModelsChanged?.Invoke(this, oldItems, value);
			}
		}

		/// <summary>
		/// Used after the bundle has been changed in place: PropertyChanged for Bundle is raised by
		/// hand because the reference is unchanged, and the item models are rebuilt from the
		/// report's current items.
		/// </summary>
		private void RefreshBundle()
		{
			RaisePropertyChanged(nameof(Bundle));
			ItemModels = new ObservableCollection<ReportItemModel>(Bundle.Report.Items.Select(item => new ReportItemModel(item, Bundle)));
		}

		/// <summary>
		/// Chooses between adding the file's items to the open report (merge true) and replacing
		/// the open report with the file (merge false).
		/// </summary>
		public async Task ImportAsync(string fileName, bool merge)
		{
			if (merge)
			{
				await MergeAsync(fileName);
			}
			else
			{
				await OpenAsync(fileName);				
			}
		}

		public async Task OpenAsync(string fileName)
		{
			// The file is opened read-only and stays open until the stream overload finishes, then
			// the using block closes it.
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				await OpenAsync(fs);
			}
		}

		/// <summary>
		/// Replaces the open report with the stream's contents; on any failure a notification is
		/// added and the exception is not rethrown.
		/// </summary>
		public async Task OpenAsync(Stream stream)
		{
			try
			{
				// The current contents are cleared before loading, so a failed open leaves
				// whatever OpenAsync managed to load, or an empty report, rather than the previous
				// one.
				m_bundle.Clear(false);
				// PromptForReportUpgrade is passed as a callback so the bundle can ask the user
				// before upgrading an older report format.
				await m_bundle.OpenAsync(stream, PromptForReportUpgrade);
				m_bundle.Devices.Where(d => d.Model.StartsWith("iVA", StringComparison.InvariantCultureIgnoreCase)).ToList()
						.ForEach(iva => iva.Details.ForEach(detail => { detail.CalibrationDue = null; }));
				
			}
			catch (Exception ex)
			{
				// A VersionException gets a dedicated "newer version" error notification; every
				// other exception is reported through the generic system exception notification.
				if (ex is VersionException)
				{
					AppResources.NotificationManager.AddNotification(NewerVersionNotification);
				}
				else
				{
					AppResources.NotificationManager.AddSystemExceptonNotification(ex);
				}
			}
			finally
			{
				// Runs on success and failure alike so the views always match whatever state the
				// bundle ended in.
				RefreshBundle();
			}
		}

		public async Task MergeAsync(string fileName)
		{
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				await MergeAsync(fs);
			}
		}

		/// <summary>
		/// Merges the stream's report into the open report without clearing it first; a report for
		/// a different device under test triggers PromptForMergeDutMismatch, and errors are turned
		/// into notifications the same way as in OpenAsync.
		/// </summary>
		public async Task MergeAsync(Stream stream)
		{
			try
			{
				await m_bundle.MergeAsync(stream, m_bundle.Report, PromptForReportUpgrade,
										  0, PromptForMergeDutMismatch);
			}
			catch (Exception ex)
			{
				if (ex is VersionException)
				{
					AppResources.NotificationManager.AddNotification(NewerVersionNotification);
				}
				else
				{
					AppResources.NotificationManager.AddSystemExceptonNotification(ex);
				}
			}
			finally
			{
				RefreshBundle();
			}
		}

		/// <summary>
		/// Resolves to the popup's answer; the strings are resource keys for the title, summary and
		/// the two buttons.
		/// </summary>
		private async Task<bool> PromptForReportUpgrade()
		{
			return await AppResources.Popupper.Prompt("UpgradeRequired",
													  "Reports_UpgradeReport_Summary",
													  "Upgrade",
													  "Cancel");
		}
		
		private async Task<bool> PromptForMergeDutMismatch()
		{
			return await AppResources.Popupper.Prompt("Reports_DutMismatch_Title",
													  "Reports_DutMismatch_Summary",
													  "Continue", "Cancel");
		}

		/// <summary>
		/// A new Notification is built on every read, so each failed open or merge adds its own
		/// entry.
		/// </summary>
		private Notification NewerVersionNotification =>
			new Notification(NotificationType.Error, "Reports_NewerVersion_Title",
							 "Reports_NewerVersion_Summary", null);

		/// <summary>
		/// Contractor data is written into the report before Serialize so the zipped file carries
		/// the current contact name, details and logo.
		/// </summary>
		public void Save(string fileName)
		{
			UpdateContractorData(AppResources.ConfigurationManager.AppState);
			m_bundle.Serialize();
			m_bundle.Zip(fileName);
		}

		/// <summary>
		/// Joins "Report", the site, the operator and a local timestamp with hyphens, after
		/// removing file-name-invalid characters plus the listed separators and '.' from each part.
		/// Parts that are null or end up blank are dropped: with Site "A.B" and Operator "  ", the
		/// result is "Report-AB-" followed by the timestamp.
		/// </summary>
		public string GenerateDefaultFileName()
		{
			HashSet<char> invalidCharSet = new HashSet<char>(Path.GetInvalidFileNameChars());
			// Adds a fixed set of characters on top of the platform's invalid list, so the name is
			// the same whatever platform builds it; dots are removed from every part, including
			// the timestamp, which also matters when the culture's month abbreviation contains
			// one.
			invalidCharSet.UnionWith("\\/:*?\"<>|.");
			return
				String.Join("-", new[] {"Report", m_bundle.Report.Site, m_bundle.Report.Operator, $"{DateTime.Now:yyyyMMMdd-HHmmss}"}
								 .Select(s => s != null
												  ? new string(s.Where(c => !invalidCharSet.Contains(c)).ToArray())
												  : null)
								 .Where(s => !String.IsNullOrWhiteSpace(s)));
		}

		/// <summary>
		/// Renders the report to fileName using the current UI culture, the local time zone id and
		/// the units chosen in the app state; the report type decides between the site and
		/// production layouts.
		/// </summary>
		public void GenerateTestReport(string fileName)
		{
			CultureInfo culture      = CultureInfo.CurrentUICulture;
			string      timezoneName = TimeZoneInfo.Local.Id;
			AppStateModel appState = AppResources.ConfigurationManager.AppState;
			UpdateContractorData(appState);
			// DTX and DRX power values are both shown in the app's PIM unit; temperatures are
			// always passed as degrees Celsius.
			Dictionary<TestType, Unit> powerUnits = new Dictionary<TestType, Unit>
													{
														{TestType.DTX, appState.PIMUnit},
														{TestType.DRX, appState.PIMUnit}
													};
			// Serialized first so the generator works from the report data that was just updated
			// with contractor details.
			m_bundle.Serialize();
			if (m_bundle.Report.ReportType == ReportType.SiteTestReport)
			{
				m_bundle.GenerateSiteTestReport(0, fileName, appState.ReportLayout,
												culture,
												timezoneName,
												2,
												powerUnits,
												Unit.degC,
												appState.FrequencyUnit,
												appState.DistanceUnit);
			}
			else
			{
				m_bundle.GenerateProductionTestReport(0, fileName, appState.ReportLayout,
													  culture,
													  timezoneName,
													  2,
													  powerUnits,
													  Unit.degC,
													  appState.FrequencyUnit,
													  appState.DistanceUnit);				
			}
		}

		/// <summary>
		/// Contact name and details are always copied, even when empty; the logo is only replaced
		/// when the app state holds one, and a logo that fails to decode raises a notification
		/// while the text fields stay updated.
		/// </summary>
		private void UpdateContractorData(AppStateModel state)
		{
			m_bundle.Report.Contractor         = state.ContactName;
			m_bundle.Report.ContractorDetails  = state.ContactDetails;
			if (! String.IsNullOrEmpty(state.Logo))
			{
				try
				{
					Data.Base64File decoded = Data.Base64File.Decode(state.Logo);
					m_bundle.SetContractorLogo(m_bundle.Report, decoded.Data, decoded.FileExtension);
				}
				catch (Exception ex)
				{
					AppResources.NotificationManager.AddSystemExceptonNotification(ex);
				}
			}
		}

		/// <summary>
		/// Empties the bundle and rebuilds ItemModels, so listeners receive an empty collection
		/// through ItemModelsChanged.
		/// </summary>
		public void Clear()
		{
			m_bundle.Clear(true);
			RefreshBundle();
		}

		/// <summary>
		/// Adds an image from a file to the report with the current UTC time, saves the bundle,
		/// then appends a wrapper for the new item to ItemModels without rebuilding the collection.
		/// </summary>
		public void RecordImage(string fileName, string comment, IEnumerable<string> tags, Location location)
		{
			AbstractItem item = m_bundle.AddImage(m_bundle.Report, fileName, true, location, DateTime.UtcNow, comment, tags);
			m_bundle.Serialize();
			ItemModels.Add(new ReportItemModel(item, Bundle));
		}
		
		/// <summary>
		/// Same as the file overload, but the image comes from raw bytes plus their extension.
		/// </summary>
		public void RecordImage(byte[] data, string extension, string comment, IEnumerable<string> tags, Location location)
		{
			AbstractItem item = m_bundle.AddImage(m_bundle.Report, data, extension, location, DateTime.UtcNow, comment, tags);
			m_bundle.Serialize();
			ItemModels.Add(new ReportItemModel(item, Bundle));
		}

		/// <summary>
		/// Does nothing unless port 1 has a device, port 2 has a device whenever the trace defines
		/// a second instrument type, and the first plotted trace has data. It then picks the report
		/// fields by instrument type, builds limit, power and peak results and calls the bundle
		/// method for trace.Type; each measurement type has a limit overload and a peak overload.
		/// </summary>
		public void RecordResult(TraceModel trace, List<string> tags, string comment, Location location)
		{
			// Produces strings such as "<app version> / <firmware version>" for the version field
			// of each port.
			const string versionFormat   = "{0} / {1}";
			DeviceModel  port1           = trace.Port1?.Device;
			DeviceModel  port2           = trace.Port2?.Device;
			
			PlotData printPlotData = trace.PlotData;
			if (
				port1 != null && (! trace.InstrumentType2.HasValue || port2 != null)
				&& printPlotData.Traces.FirstOrDefault()?.Data != null)
			{
				Range range;
				int?  numSteps;
				double? rxSweepStep;
				// IVA traces report a frequency range with a point count; other instruments report
				// their receive range with a sweep step and no point count. With NumPoints 1 and
				// Range_kHz running from 700000 to 800000, the range becomes a single point at
				// 700000.
				if (trace.InstrumentType1 == InstrumentType.IVA)
				{
					range       = trace.NumPoints == 1 ? new Range(trace.Range_kHz.Start, trace.Range_kHz.Start) : trace.Range_kHz;
					numSteps    = trace.NumPoints;
					rxSweepStep = null;
				}
				else
				{
					range       = trace.RxRange_kHz;
					numSteps    = null;
					rxSweepStep = trace.RxSweepStep_kHz;
				}

				double dtfRange_m = trace.DTFRange_m;
				double velocityFactor = trace.DTFVelocityFactor;
				string window = trace.DTFWindow;
				// Cable loss per metre is reported only for IVA traces and only when it is
				// non-zero; otherwise the report gets null.
				double? dtfCableLoss = null;
				if (trace.InstrumentType1 == InstrumentType.IVA && trace.DTFCableLoss_dB_per_m != 0)
				{
					dtfCableLoss = trace.DTFCableLoss_dB_per_m;
				}
				DateTime    created       = DateTime.UtcNow;
				TimeSpan?   calibrated    = trace.Calibrated;
				(Unit xUnit, Unit traceXUnit) = PlatformReportExtensions.GetXUnits(trace.XAxis.Value);
				// Only valid limit results are kept; with none left, reportLimitResult stays null,
				// which selects the peak-value overloads in the switch below.
				List<LimitResult> traceLimitResult = trace.LimitResults.Where(x => x.IsValid).ToList();
				List<Tuple<Limit, TestResult>> reportLimitResult = traceLimitResult.Count > 0 ? traceLimitResult.Select(x =>
				                                                                                            new
					                                                                                            Tuple<Limit, TestResult>(
						                                                                                            x.Definition.ToReportLimit(trace),
						                                                                                            x.ToReportTestResult(trace))).ToList() : null;
				// The print plot is built from the same filtered limit results, so it shows the
				// limits that are written to the report.
				PlotModel   printModel    = trace.PrintVersion(true, traceLimitResult);
				// A trace math step that does nothing is reported as null rather than as an
				// expression.
				string      math          = trace.TraceMath.IsNop ? null : trace.TraceMath.Expression;
				List<Tuple<PowerMeasurement, double>> powerMeasurements = null;
				// The list exists only when the trace defines power measurements; invalid results
				// are skipped, so it can still end up empty but not null.
				if (trace.PowerMeasurements.Count > 0)
				{
					powerMeasurements = new List<Tuple<PowerMeasurement, double>>();
					foreach (PowerMeasurementResult r in trace.PowerMeasurementResults)
					{
						if (! r.IsValid) continue;
						Gardezo.Platform.Plots.PowerMeasurement def = r.Definition;
						PowerMeasurement convert  = def.ToReportPowerMeasurement(trace);
						double           result = r.Power_dBm;
						powerMeasurements.Add(new Tuple<PowerMeasurement, double>(convert, result));
					}
				}

				AbstractItem item = null;
				// Finds the peak of the first trace; peakValue and the P1 and P2 maxima stay null
				// when no maximum is found.
				Tuple<double, ComplexNumber> max = TraceDataFormatExtensions.Max(printPlotData.Traces[0].Data);
				double?         p1Max      = null;
				double?         p2Max      = null;
				PointD?         peakValue  = null;
				if (max != null)
				{
					// The x value is converted from the trace's unit to the report unit, and the
					// complex y value is converted from the trace format to the output unit,
					// keeping only its real part.
					peakValue = new PointD(
						UnitExtensions.Convert(traceXUnit, max.Item1, xUnit),
						UnitExtensions.Convert(trace.Format, max.Item2, trace.OutputData.YUnit).Real);
					p1Max     = trace.OutputData.P1_dBm;
					p2Max     = trace.OutputData.P2_dBm;
				}

				string port1Name = "Port 1";
				string port2Name = "Port 1";

				// Calibration due dates go into the report only for IVA devices; other instruments
				// give null.
				DateTime? port1CalDueDate = port1?.InstrumentType == InstrumentType.IVA ? port1?.CalibrationDueDate : null;
				DateTime? port2CalDueDate = port2?.InstrumentType == InstrumentType.IVA ? port2?.CalibrationDueDate : null;
				// The RTF fields are filled only when the port 1 device implements IRTF; they are
				// used only by the DTF and DTP branches.
				IRTF rtf = port1 as IRTF;
				string lastRtfSerialNumber = rtf?.SerialNumber;
				string lastRtfModel        = rtf?.Model;
				string lastRtfFirmware     = rtf?.FirmwareVersion;
				DateTime? lastRtfCalDate     = rtf?.CalDate;
				DateTime? lastRtfCalDueDate  = rtf?.CalDueDate;

				// Measurement types without a case leave item null, so the bundle is still
				// serialized below but no model is added.
				switch (trace.Type)
				{
					case MeasurementType.ReturnLoss:
						// This branch and the CableLoss and Transmission branches read
						// numSteps.Value, so they expect the IVA path where numSteps was set.
						if (reportLimitResult != null)
						{
							item = m_bundle.AddRlResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
														String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion),
														port1CalDueDate,
														port1.CalibrationDate, port1.CalibrationSignature,
														numSteps.Value, new List<PlotModel> { printModel },
														printPlotData, math, location, created, comment,
														tags, calibrated, reportLimitResult);
						}
						else
						{
							item = m_bundle.AddRlResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
														String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion),
														port1CalDueDate,
														port1.CalibrationDate, port1.CalibrationSignature, range, numSteps.Value,
														printModel, printPlotData, math, location, created, comment,
														tags, calibrated, peakValue, trace.Format);
						}

						break;
					// The offset is passed positive when OffsetType is Gain and negated otherwise:
					// a 3 dB offset of any other type reaches the report as -3.
					case MeasurementType.Spectrum:
						if (reportLimitResult != null)
						{
							item = m_bundle.AddRxResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
														String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion),
														port1CalDueDate,
														port1.CalibrationDate, port1.CalibrationSignature, numSteps,
														rxSweepStep,
														new List<PlotModel> { printModel },
														printPlotData, math, location, created, comment,
														tags, calibrated,
														reportLimitResult,
														powerMeasurements,
														trace.OffsetType == OffsetType.Gain ? trace.Offset_dB : -trace.Offset_dB);
						}
						else
						{
							item = m_bundle.AddRxResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
														String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
														port1.CalibrationDate, port1.CalibrationSignature, range, numSteps,
														rxSweepStep, printModel,
														printPlotData, math, location, created, comment,
														tags, calibrated, peakValue, trace.Format,
														powerMeasurements,
														trace.OffsetType == OffsetType.Gain ? trace.Offset_dB : -trace.Offset_dB);
						}

						break;
					case MeasurementType.PIMFinder:
						// A PIM Finder trace without a port 2 device is stored as a one-port
						// result at the start of the range; with port 2 it becomes a two-port
						// result.
						if (port2 == null)
						{
							if (reportLimitResult != null)
							{
								item = m_bundle.AddOnePortPIMFinderResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
																		  String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion),
																		  port1CalDueDate,
																		  port1.CalibrationDate, port1.CalibrationSignature, range.Start,
																		  printModel, printPlotData, math, location, created, comment,
																		  tags, reportLimitResult,
																		  trace.OffsetType == OffsetType.Gain ? trace.Offset_dB : -trace.Offset_dB);
							}
							else
							{
								item = m_bundle.AddOnePortPIMFinderResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
																		  String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion),
																		  port1CalDueDate,
																		  port1.CalibrationDate, port1.CalibrationSignature, range.Start,
																		  printModel, printPlotData, math, location, created, comment,
																		  tags, peakValue, trace.Format,
																		  trace.OffsetType == OffsetType.Gain ? trace.Offset_dB : -trace.Offset_dB);
							}
						}
						else
						{
							// The receive frequency comes from the trace's product settings
							// applied to the starts of the two transmit ranges.
							double rxFreq = trace.Product.GetRxFrequency_kHz(trace.TxRange1_kHz.Start, trace.TxRange2_kHz.Start);
							if (reportLimitResult != null)
							{
								item = m_bundle.AddTwoPortPIMFinderResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
																		  String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion),
																		  port1CalDueDate,
																		  port1.CalibrationDate, port1.CalibrationSignature, port2.Identifier,
																		  port2.InstrumentModel,
																		  String.Format(versionFormat, AppResources.Version, port2.FirmwareVersion),
																		  port2.InstrumentType == InstrumentType.IVA ? port2.CalibrationDueDate : null,
																		  port2.CalibrationDate, port2.CalibrationSignature, trace.TxRange1_kHz.Start,
																		  trace.TxRange2_kHz.Start,
																		  trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm, trace.RxBand,
																		  rxFreq,
																		  printModel, printPlotData, math, location, created, comment,
																		  tags, reportLimitResult,
																		  trace.OffsetType == OffsetType.Gain ? trace.Offset_dB : -trace.Offset_dB);
							}
							else
							{
								item = m_bundle.AddTwoPortPIMFinderResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
																		  String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion),
																		  port1CalDueDate,
																		  port1.CalibrationDate, port1.CalibrationSignature, port2.Identifier,
																		  port2.InstrumentModel,
																		  String.Format(versionFormat, AppResources.Version, port2.FirmwareVersion), port2CalDueDate,
																		  port2.CalibrationDate, port2.CalibrationSignature, trace.TxRange1_kHz.Start,
																		  trace.TxRange2_kHz.Start,
																		  trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm,
																		  trace.RxBand, rxFreq, printModel, printPlotData, math,
																		  location, created, comment, tags, p1Max,
																		  p2Max, peakValue, trace.Format,
																		  trace.OffsetType == OffsetType.Gain ? trace.Offset_dB : -trace.Offset_dB);
							}
						}

						break;
					case MeasurementType.CableLoss:
						if (reportLimitResult != null)
						{
							item = m_bundle.AddCableLossResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
															   String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion),
															   port1CalDueDate,
															   port1.CalibrationDate,
															   port1.CalibrationSignature, numSteps.Value, new List<PlotModel> { printModel },
															   printPlotData, math, location, created, comment,
															   tags, calibrated, reportLimitResult);
						}
						else
						{
							item = m_bundle.AddCableLossResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
															   String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion),
															   port1CalDueDate,
															   port1.CalibrationDate,
															   port1.CalibrationSignature, range, numSteps.Value, printModel, printPlotData, math, location, created, comment,
															   tags, calibrated, peakValue, trace.Format);
						}

						break;
					// Transmission always reads port 2, so it depends on the guard above having
					// required a port 2 device for this trace.
					case MeasurementType.Transmission:
						if (reportLimitResult != null)
						{
							item = m_bundle.AddTxResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
														String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
														port1.CalibrationDate, port1.CalibrationSignature, port2.Identifier,
														port2.InstrumentModel,
														String.Format(versionFormat, AppResources.Version, port2.FirmwareVersion),
														port2.InstrumentType == InstrumentType.IVA ? port2.CalibrationDueDate : null,
														port2.CalibrationDate, port2.CalibrationSignature, numSteps.Value,
														new List<PlotModel> { printModel },
														printPlotData, math, location, created, comment,
														tags, calibrated, reportLimitResult);
						}
						else
						{
							item = m_bundle.AddTxResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
														String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
														port1.CalibrationDate, port1.CalibrationSignature,
														port2.Identifier, port2.InstrumentModel,
														String.Format(versionFormat, AppResources.Version, port2.FirmwareVersion),
														port2.InstrumentType == InstrumentType.IVA ? port2.CalibrationDueDate : null,
														port2.CalibrationDate, port2.CalibrationSignature, range,
														numSteps.Value, printModel, printPlotData, math, location, created,
														comment, tags, calibrated, peakValue, trace.Format);
						}

						break;
					case MeasurementType.DTF:
						if (reportLimitResult != null)
						{
							item = m_bundle.AddDtfResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
														 String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
														 port1.CalibrationDate, port1.CalibrationSignature,
														 lastRtfSerialNumber, lastRtfModel, lastRtfFirmware, lastRtfCalDueDate, lastRtfCalDate,
														 range, numSteps, dtfRange_m, velocityFactor, window, dtfCableLoss,
														 new List<PlotModel> { printModel },
														 printPlotData, math, location, created, comment,
														 tags, calibrated, reportLimitResult);
						}
						else
						{
							item = m_bundle.AddDtfResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
														 String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
														 port1.CalibrationDate, port1.CalibrationSignature,
														 lastRtfSerialNumber, lastRtfModel, lastRtfFirmware, lastRtfCalDueDate, lastRtfCalDate,
														 range, numSteps, dtfRange_m, velocityFactor, window, dtfCableLoss,
														 printModel, printPlotData, math, location, created, comment,
														 tags, calibrated, peakValue, trace.Format);
						}

						break;
					case MeasurementType.DTP:
						if (reportLimitResult != null)
						{
							item = m_bundle.AddDtpResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
														 String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
														 port1.CalibrationDate, port1.CalibrationSignature,
														 lastRtfSerialNumber, lastRtfModel, lastRtfFirmware, lastRtfCalDueDate, lastRtfCalDate,
														 trace.TxRange1_kHz, trace.TxRange2_kHz, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm,
														 trace.RxBand, trace.Product,
														 range, dtfRange_m, velocityFactor,
														 printModel, printPlotData, math, location, created,
														 comment,
														 tags, reportLimitResult);
						}
						else
						{
							item = m_bundle.AddDtpResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
														 String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
														 port1.CalibrationDate, port1.CalibrationSignature,
														 lastRtfSerialNumber, lastRtfModel, lastRtfFirmware, lastRtfCalDueDate, lastRtfCalDate,
														 trace.TxRange1_kHz, trace.TxRange2_kHz, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm,
														 trace.RxBand, trace.Product,
														 range, dtfRange_m, velocityFactor,
														 printModel, printPlotData, math, location, created,
														 comment,
														 tags, peakValue, trace.Format);
						}

						break;
					case MeasurementType.PIM:
					{
						// Time-mode PIM traces are stored as fixed-frequency results at the
						// transmit range starts with a computed receive frequency; otherwise the
						// full transmit and receive ranges are stored as a swept result, each
						// wrapped in a one-element list.
						if (trace.TimeMode)
						{
							double rxFreq = trace.Product.GetRxFrequency_kHz(trace.TxRange1_kHz.Start, trace.TxRange2_kHz.Start);
							if (reportLimitResult != null)
							{
								item = m_bundle.AddPimResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
															 String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
															 port1.CalibrationDate, port1.CalibrationSignature,
															 trace.TxRange1_kHz.Start, trace.TxRange2_kHz.Start, trace.PowerSetpoint1_dBm,
															 trace.PowerSetpoint2_dBm, trace.RxBand, trace.Product, rxFreq,
															 port1Name, port2Name, printModel, printPlotData, location, created, comment,
															 tags, reportLimitResult);
							}
							else
							{
								item = m_bundle.AddPimResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
															 String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
															 port1.CalibrationDate, port1.CalibrationSignature,
															 trace.TxRange1_kHz.Start, trace.TxRange2_kHz.Start, trace.PowerSetpoint1_dBm,
															 trace.PowerSetpoint2_dBm, trace.RxBand, trace.Product, rxFreq,
															 port1Name, port2Name, printModel, printPlotData, location, created, comment,
															 tags, p1Max,
															 p2Max, peakValue, trace.Format);
							}
						}
						else
						{
							if (reportLimitResult != null)
							{
								item = m_bundle.AddSweptPimResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
																  String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
																  port1.CalibrationDate, port1.CalibrationSignature,
																  new List<Range> { trace.TxRange1_kHz }, new List<Range> { trace.TxRange2_kHz },
																  trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm, trace.RxBand,
																  trace.Product, new List<Range> { range },
																  port1Name, port2Name, printModel, printPlotData, location, created, comment,
																  tags, reportLimitResult);
							}
							else
							{
								item = m_bundle.AddSweptPimResult(m_bundle.Report, port1.Identifier, port1.InstrumentModel,
																  String.Format(versionFormat, AppResources.Version, port1.FirmwareVersion), port1CalDueDate,
																  port1.CalibrationDate, port1.CalibrationSignature,
																  new List<Range> { trace.TxRange1_kHz }, new List<Range> { trace.TxRange2_kHz },
																  trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm, trace.RxBand,
																  trace.Product, new List<Range> { range },
																  port1Name, port2Name, printModel, printPlotData, location, created,
																  comment,
																  tags, p1Max,
																  p2Max, peakValue, trace.Format);
							}
						}
					}
						break;
				}

				// The bundle is saved before the model is added, so the new item is on disk before
				// listeners see it.
				m_bundle.Serialize();
				if (item != null)
				{
					ItemModels.Add(new ReportItemModel(item, Bundle));
				}
			}
		}
		
		/// <summary>
		/// Moves the item inside the bundle's report and saves; ItemModels is not reordered here,
		/// so callers keep their own collection order in step.
		/// </summary>
		public void MoveItem(Guid ItemId, int newPosition)
		{
			Bundle.MoveItem(Bundle.Report, ItemId, newPosition);
			Bundle.Serialize();
		}

		/// <summary>
		/// Renames with an ordinal, case-sensitive match on the old tag.
		/// </summary>
		public void RenameTag(string original, string tag)
		{
			ReplaceTag(original, tag, false);
		}

		/// <summary>
		/// Replaces all instances of the find tag with the replaceWith tag.
		/// If the report already contains the replaceWith tag on an item, then the find will be removed for that item.
		/// An empty tag value is ignored.
		/// Returns the number of items modified.
		/// </summary>
		/// <param name="find"></param>
		/// <param name="replaceWith"></param>
		/// <param name="ignoreCase"></param>
		/// <returns></returns>
		public int ReplaceTag(string find, string replaceWith, bool ignoreCase)
		{
			// Only a blank find returns early; an empty replaceWith is accepted and written as a
			// tag.
			if (String.IsNullOrWhiteSpace(find) || replaceWith == null)
			{
				return 0;
			}
			// The search for find honours ignoreCase, but the check for an existing replaceWith
			// tag below is always ordinal.
			StringComparison comparison = ignoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.Ordinal;
			int count = 0;
			foreach (ReportItemModel model in m_itemModels)
			{
				if (model.Tags == null) continue;
				bool changed = false;

				for (int i = 0; i < model.Tags.Count; i++)
				{
					// Example: Tags ["a","B","b"], find "b" with ignoreCase, replaceWith "b". At
					// i=1 "B" matches and "b" exists at j=2, so "B" is removed and i steps back;
					// at i=1 "b" now matches with no other "b", so it is set to "b". Result
					// ["a","b"], and the item counts once.
					if (String.Equals(model.Tags[i], find, comparison))
					{
						bool found = false;
						for (int j = 0; j < model.Tags.Count; j ++)
						{
							if (j == i) continue;
							if (String.Equals(model.Tags[j], replaceWith, StringComparison.Ordinal))
							{
								found = true;
								break;
							}
						}
						if (found)
						{
							model.Tags.RemoveAt(i);
							// Steps back after RemoveAt so the tag that moved into index i is
							// checked too.
							i--;
						}
						else
						{
							model.Tags[i] = replaceWith;
						}
						changed       = true;
					}
				}

				if (changed)
				{
					count++;
				}
			}

			if (count > 0)
			{
				// Reassigning the same collection raises ItemModelsChanged with it as both old and
				// new items, so listeners refresh for tag changes made inside existing models.
				ItemModels = m_itemModels;
				Bundle.Serialize();
			}

			return count;
		}

		/// <summary>
		/// Return a read only list of all unique tags used by report items, sorted without regard to case.
		/// </summary>
		/// <returns></returns>
		public IReadOnlyList<string> GetTagsInUse()
		{
			// Duplicates are detected ordinally, so "Tag" and "tag" are both returned; only the
			// sort order ignores case.
			HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
			foreach (ReportItemModel model in m_itemModels)
			{
				if (model.Tags == null) continue;
				foreach (string tag in model.Tags)
				{
					set.Add(tag);					
				}
			}

			return set.OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase)
											.ToList();
		}
		
		/// <summary>
		/// Return the number of report items using the supplied tag
		/// </summary>
		/// <param name="find"></param>
		/// <param name="ignoreCase"></param>
		/// <returns></returns>
		public int CountItemsWithTag(string find, bool ignoreCase)
		{
			if (String.IsNullOrWhiteSpace(find))
			{
				return 0;
			}
			StringComparison comparison = ignoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.Ordinal;
			int count = 0;
			foreach (ReportItemModel model in m_itemModels)
			{
				if (model.Tags == null) continue;
				// Each item counts at most once, however many of its tags match.
				if (model.Tags.Any(t => String.Equals(t, find, comparison)))
				{
					count++;				
				}
			}

			return count;
		}
		
		/// <summary>
		/// Delete all items with the specified ids.
		/// </summary>
		/// <param name="ids"></param>
		public void DeleteItems(IEnumerable<Guid> ids)
		{
			// The set removes duplicate ids; an empty set returns before anything is changed or
			// saved.
			HashSet<Guid> idSet = new HashSet<Guid>(ids);
			if (idSet.Count == 0)
			{
				return;
			}
			// The matches are copied with ToList first, because removing from m_itemModels while
			// enumerating it would throw.
			foreach (ReportItemModel model in m_itemModels.Where(m => idSet.Contains(m.Item.ID)).ToList())
			{
				m_itemModels.Remove(model);
			}
			// Every requested id is passed to the bundle, including ids that had no model in
			// ItemModels.
			foreach (Guid id in idSet)
				Bundle.RemoveItem(Bundle.Report, id);
			Bundle.Serialize();
		}

		/// <summary>
		/// Export all items with the specified ids
		/// </summary>
		/// <param name="ids"></param>
		/// <param name="targetFileName"></param>
		/// <returns></returns>
		public Task ExportItemsAsync(IEnumerable<Guid> ids, string targetFileName)
		{
			// The bundle is copied through a zip into a temporary folder, the other items are
			// removed from the copy, and the copy is zipped to the target.
			var keep = new HashSet<Guid>(ids);
			return Task.Run(async () =>
			{
				// A fresh GUID folder under the temp directory keeps concurrent exports from
				// sharing files.
				string tempRoot = Path.Combine(AppResources.TempDirectory, Guid.NewGuid().ToString());
				string tempZip = tempRoot + AppResources.ReportFileExtension;
				try
				{
					Bundle.Zip(tempZip);
					var copy = new Bundle(tempRoot);
					await copy.OpenAsync(tempZip);
					foreach (var item in copy.Report.Items.Where(i => !keep.Contains(i.ID)).ToList())
						copy.RemoveItem(copy.Report, item.ID);
					copy.Serialize();
					copy.Zip(targetFileName);
				}
				finally
				{
					// The temporary zip and folder are removed whether the export succeeds or
					// throws; the exception still reaches the awaiting caller.
					if (File.Exists(tempZip)) File.Delete(tempZip);
					if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true);
				}
			});
		}
		
		/// <summary>
		/// Exports the specified items to the target file and then removes them from the open bundle.
		/// </summary>
		/// <param name="ids"></param>
		/// <param name="targetFileName"></param>
		public async Task MoveItemsToNewFileAsync(IEnumerable<Guid> ids, string targetFileName)
		{
			// Materialised once because the ids are used for both the export and the delete.
			List<Guid> idList = ids.ToList();
			if (idList.Count == 0)
			{
				return;
			}
			// If the export throws, the await rethrows and DeleteItems is never reached, so the
			// items stay in the open report.
			await ExportItemsAsync(idList, targetFileName);
			DeleteItems(idList);
		}

		/// <summary>
		/// Writes the message to the console with the "[ReportModel] " prefix, using args as its
		/// format arguments.
		/// </summary>
		private void Log(string message, params object[] args)
		{
			Console.WriteLine("[ReportModel] " + message, args);
		}
	}
}
