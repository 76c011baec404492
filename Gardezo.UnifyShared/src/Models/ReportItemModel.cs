/*
 * Wraps one item of a report bundle (a Test, Image or Plot) for display. It derives pass and limit
 * status, devices, state, a type descriptor, and image and thumbnail paths from the item and
 * bundle. Initialize does all of this and is reused by LoadItem to switch to another item of the
 * same bundle. LoadTraces rebuilds TraceModels from the item's stored plot data, adds them to a
 * channel and their limits to the user state, and reports problems as an UpgradeResult instead of
 * throwing. UpdateLimits and UpdatePlot write changes back into the bundle and serialize it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using GalaSoft.MvvmLight;
using Gardezo.Report.Version2;
using Gardezo.UnifyShared.Data;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Platform.Plots;
using Range = Gardezo.Platform.Range;
using MeasurementType = Gardezo.Platform.MeasurementType;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.Models
{
    [Preserve(AllMembers = true)]
    public class ReportItemModel : ObservableObject
    {
        private bool m_isPassing = false;
        private bool m_hasLimits = false;
        private string m_imageFileName = null;
        private string m_thumbnailFileName = null;
        private List<string> m_tags = null;
        private string m_comment = null;
        private string m_typeDescriptor = String.Empty;

        public ReportItemModel(AbstractItem item, Bundle bundle)
        {
            Initialize(item, bundle);
        }

        public AbstractItem Item { get; protected set; }
        public Bundle Bundle { get; protected set; }
        public List<Tuple<Device, DeviceDetails>> Devices { get; protected set; }
        public State State { get; protected set; }
        /// <summary>
        /// LoadTraces requires this; it is true when the item's assets hold a "Data" key.
        /// </summary>
        public bool HasPlotData => Item.Assets.ContainsKey("Data");

        public bool IsPassing
        {
            get => m_isPassing;
            protected set => Set(ref m_isPassing, value);
        }

        public bool HasLimits
        {
            get => m_hasLimits;
            protected set => Set(ref m_hasLimits, value);
        }

        public string ImageFileName
        {
            get =>  m_imageFileName;

            set => Set(ref m_imageFileName, value);
        }       

        public string ThumbnailFileName
        {
            get => m_thumbnailFileName;

            set => Set(ref m_thumbnailFileName, value);
        }

        public List<string> Tags 
        {
            get => m_tags;

            set
            {
                // Written back to the item only when the value changed and the item is a
                // TestPoint; Comment follows the same rule.
                if (Set(ref m_tags, value) && Item is TestPoint testPoint)
                {
                    testPoint.Tags = value;
                }
            }
        }

        public string Comment 
        {
            get => m_comment;

            set
            {
                if (Set(ref m_comment, value) && Item is TestPoint testPoint)
                {
                    testPoint.Comment = value;
                }
            }
        }

        public string TypeDescriptor
        {
            get => m_typeDescriptor;

            set => Set(ref m_typeDescriptor, value);
        }

        public void LoadItem(Guid itemId)
        {
            // Stays on the current bundle; First throws when no item has this id.
            Initialize(Bundle.Report.Items.First(item => item.ID.Equals(itemId)), Bundle);
        }

        private void Initialize(AbstractItem item, Bundle bundle)
        {
            Item = item;
            Bundle = bundle;

            // LoadItem reuses this model, so what the previous item set is cleared first.
            ImageFileName = null;
            ThumbnailFileName = null;
            Devices = null;
            State = null;
            IsPassing = false;
            HasLimits = false;
            TypeDescriptor = String.Empty;

            if (item is Test test)
            {               
                // Results without a Pass value are ignored. For passes {true, null, false},
                // IsPassing is false and HasLimits is true. For {null} or no results, All over an
                // empty set gives IsPassing true while HasLimits is false.
                IsPassing = test.Results
                    .Where(result => result.Pass.HasValue)
                    .All(result => result.Pass.Value);
                HasLimits = test.Results.Any(result => result.Pass.HasValue);
                // Device list order follows DeviceIds.
                Devices = test.DeviceIds.Select(id => bundle.FindDevice(id)).ToList();
                State = bundle.FindState(test.StateId);

                if (item.Assets.ContainsKey("Plot"))
                {
                    ImageFileName = Path.Combine(bundle.Root, item.Assets["Plot"]);
                }

                if (State != null)
                {
                    // The short name is looked up by the state's test type and used as the type
                    // descriptor.
                    TypeDescriptor = Gardezo.Report.Version2.Report.TestTypeShortName[State.TestType];
                }

            }
            else if (item is Image image)
            {
                ImageFileName = Path.Combine(bundle.Root, image.FileName);
                TypeDescriptor = "Image";
            }
            else if (item is Plot plot)
            {
                if (item.Assets.ContainsKey("Plot"))
                {
                    ImageFileName = Path.Combine(bundle.Root, item.Assets["Plot"]);
                }
                TypeDescriptor = "Plot";
            }
            else
            {
                // By this point Item, Bundle and the reset properties have already changed.
                throw new Exception($"Unsupported report item type: {item.GetType()}");
            }

            // Tags and comment come only from TestPoint items.
            if (item is TestPoint testPoint)
            {
                Tags = testPoint.Tags;
                Comment = testPoint.Comment;
            }

            if (ImageFileName != null)
            {
                // The thumbnail is expected under the bundle's THUMBNAIL_DIR with the image's file
                // name, for example Root/plots/a.png gives Root/THUMBNAIL_DIR/a.png. It is set
                // only when that file exists.
                var thumbFileName = Path.Combine(bundle.Root, Bundle.THUMBNAIL_DIR, Path.GetFileName(ImageFileName));
                if (File.Exists(thumbFileName))
                {
                    ThumbnailFileName = thumbFileName;
                }
            }
            if (HasPlotData)
            {
                bundle.FindPlotData(bundle.Report, item.ID);
            }
        }


        public UpgradeResult LoadTraces(ReportStateModel reportState, BasicModeModel basicMode, ChannelModel channelModel)
        {
            UpgradeResult result;

            // Without a "Data" asset nothing is built and an error notification is returned.
            if (!HasPlotData)
            {
                result = new UpgradeResult
                    (
                     new Notifications.Notification(Notifications.NotificationType.Error, Strings.T("Error"), Strings.T("Notification_ReportItemDoesNotContainPlotData"))
                    );
            }
            else
            {
                // Any exception while building becomes an error notification carrying the
                // exception text.
                try
                {
                    var plotData = Bundle.FindPlotData(Bundle.Report, Item.ID);

                    // Missing plot data or an empty trace list gives a "data missing"
                    // notification.
                    if (plotData != null && plotData.Traces.Any())
                    {
                        var converted = false;
                        var newLimits = new List<Gardezo.Platform.Plots.Limit>();
                        var traceModels = new List<TraceModel>();
                        var zoomX = new List<Range>();
                        var zoomY = new List<Range>();

                        foreach (var limit in plotData.Limits)
                        {
                            XAxisType xAxisType;

                            // The X unit category picks the axis type. Any other category throws,
                            // which the catch turns into a notification.
                            if (limit.XUnit.GetCategory() == UnitCategory.Distance)
                                xAxisType = XAxisType.Distance;
                            else if (limit.XUnit.GetCategory() == UnitCategory.Time)
                                xAxisType = XAxisType.Time;
                            else if (limit.XUnit.GetCategory() == UnitCategory.Frequency)
                                xAxisType = XAxisType.Frequency;
                            else
                                throw new NotImplementedException("Unsupported X axis units " + limit.XUnit);

                            // Limit X values are converted to the first unit of the pair GetXUnits
                            // returns for that axis.
                            var preferredXUnit = xAxisType.GetXUnits().Item1;

                            // Infinite limits keep their X values; only their unit label changes.
                            if (!limit.IsInfiniteX)
                            {
                                limit.X1 = preferredXUnit.Convert(limit.X1, limit.XUnit);
                                limit.X2 = preferredXUnit.Convert(limit.X2, limit.XUnit);
                            }

                            limit.XUnit = preferredXUnit;

                            // DTF limits are relabelled as ReturnLoss, matching how DTF traces are
                            // converted below.
                            if (limit.MeasurementType == MeasurementType.DTF)
                            {
                                limit.MeasurementType = MeasurementType.ReturnLoss;
                            }

                            newLimits.Add(limit);
                        }

                        // For DTF tests whose first trace is not ReturnLoss, the trace list is
                        // reversed in place; with two traces this moves a ReturnLoss second trace
                        // to the front.
                        if (State.TestType == TestType.DTF && plotData.Traces.FirstOrDefault()?.Data?.Type != MeasurementType.ReturnLoss)
                        {
                            plotData.Traces.Reverse();
                        }

                        foreach (var trace in plotData.Traces)
                        {
                            // Traces without data are skipped before anything is added, so
                            // traceModels, zoomX and zoomY stay aligned index by index.
                            if (trace.Data == null)
                            {
                                continue;
                            }

                            // The device model comes from the item's first device; a model unknown
                            // to the instrument manager gives InstrumentType.None.
                            var deviceModel = Devices.First().Item1.Model;
                            var instrumentType = AppResources.InstrumentManager.InstrumentsByModel.TryGetValue(deviceModel, out var instrument) ? instrument.Type : Gardezo.UnifyShared.Enums.InstrumentType.None;
                            var measurementType = trace.Data.Type == MeasurementType.DTF ? MeasurementType.ReturnLoss : trace.Data.Type;
                            // Without a stored Y unit, the first format listed for the measurement
                            // type is used.
                            var yUnit = trace.Data.YUnit ?? TraceModel.Formats[measurementType].First();

                            TraceModel traceModel = new TraceModel(channelModel, reportState.GetPort("Port 1", true), reportState.GetPort("Port 2", true))
                            {
                                IFBandwidth_kHz = trace.Data.IFBandwidth_kHz,
                                HPBandwidth_kHz = trace.Data.HPBandwidth_kHz
                            };

                            if (State.Points != null)
                            {
                                traceModel.NumPoints = State.Points.Value;
                            }

                            // The time-axis flag is set when the trace's X unit is a time unit.
                            // For frequency X units the receive range is the trace's range
                            // converted to kHz; otherwise it is the state's single Rx range.
                            // Missing port setpoints become 0.0.
                            traceModel.Set(instrumentType, measurementType, yUnit, deviceModel, Time.Units.Contains(trace.Data.XUnit),
                                           null, State.Band, null, null,
                                           Frequency.Units.Contains(trace.Data.XUnit) ? Unit.kHz.Convert(trace.Data.Range, trace.Data.XUnit) : State.Rx_kHz.SingleOrDefault(), null, null,
                                           State.P1SP_dBm ?? 0.0, State.P2SP_dBm ?? 0.0);

                            // The display range starts as the receive range that Set just
                            // established.
                            traceModel.Range_kHz = traceModel.RxRange_kHz;

                            traceModel.ProcessedData = trace.Data;

                            // Each trace gets its own LimitResult wrappers over the shared
                            // converted limits.
                            traceModel.LimitResults = newLimits.Select(l => new LimitResult(l)).ToList();

                            foreach (var pm in trace.PowerMeasurements)
                            {
                                var pmResult = new PowerMeasurementResult(pm);
                                // Each stored power measurement is evaluated against the processed
                                // points, using the real part of each value as y.
                                pmResult.Update(traceModel.ProcessedData.Points.Select(p => new PointD(p.Key, p.Value.Real)),
                                              traceModel.XAxisUnit, traceModel.Format, trace.Data.IFBandwidth_kHz, trace.Data.HPBandwidth_kHz);
                                traceModel.PowerMeasurementResults.Add(pmResult);
                                traceModel.AddPowerMeasurement(new PowerMeasurementModel(pm));
                            }

                            var markers = trace.Markers.Wrap();
                            foreach (var marker in markers)
                            {
                                traceModel.AddMarker(marker);
                                // XValue is set from X only after the marker has been added to the
                                // trace.
                                marker.XValue = marker.X;
                            }
                            // Fake out property change event to get plot to update visibility of limits with correct ylimit value.
                            traceModel.IsLimitsVisible = false;
                            traceModel.IsLimitsVisible = true;
                            traceModel.IsPowerMonitorVisible = false;
                            traceModel.IsPowerMonitorVisible = true;

                            // Zoom X is converted from the trace's X unit to the preferred unit.
                            zoomX.Add(PreferredUnit.Convert(trace.ZoomX, trace.Data.XUnit));
                            zoomY.Add(trace.ZoomY);

                            // A stored visibility flag wins. Otherwise, in DTF tests only the last
                            // trace of each measurement type is shown: with two ReturnLoss traces
                            // A then B, only B is visible. All other tests show every trace.
                            if (trace.Visible.HasValue)
                            {
                                traceModel.IsVisible = trace.Visible.Value;
                            }
                            else if (State.TestType == TestType.DTF)
                            {
                                var rawTraces = plotData.Traces.Where(x => x.Data?.Type == trace.Data?.Type);
                                traceModel.IsVisible = rawTraces.Last() == trace;
                            }
                            else
                            {
                                traceModel.IsVisible = true;
                            }

                            traceModels.Add(traceModel);

                            // Reports whether any trace's X unit was not already the preferred
                            // one.
                            converted |= !PreferredUnit.IsPreferred(trace.Data.XUnit);
                        }

                        // Converted limits are added to the user state once, after all traces are
                        // built.
                        foreach (var limit1 in newLimits)
                        {
                            basicMode.UserState.AddLimit(limit1);
                        }

                        // Zoom is applied after each trace is added to the channel, on the axis
                        // found by key in the trace's plot; empty ranges and missing axes are
                        // skipped.
                        for (var i = 0; i < traceModels.Count; i++)
                        {
                            var viewModel = traceModels[i];
                            channelModel.AddTrace(viewModel);

                            if (!Range.IsNullOrEmpty(zoomX[i]))
                            {
                                var xAxis = viewModel.Plot.GetAxisOrDefault(viewModel.XAxis.ToString(), null);
                                if (xAxis != null)
                                {
                                    xAxis.Zoom(zoomX[i].Start, zoomX[i].End);
                                }
                            }

                            if (!Range.IsNullOrEmpty(zoomY[i]))
                            {
                                var yAxis = viewModel.Plot.GetAxisOrDefault(viewModel.YAxisKey.ToString(), null);
                                if (yAxis != null)
                                {
                                    yAxis.Zoom(zoomY[i].Start, zoomY[i].End);
                                }
                            }
                        }

                        // Success, flagged as converted when a unit change was needed.
                        result = new UpgradeResult(true, converted);
                    }
                    else
                    {
                        result = new UpgradeResult
                            (
                             new Notifications.Notification(Notifications.NotificationType.Error, Strings.T("Error"), Strings.T("Notification_FailedToLoadPlotData"), Strings.T("Notification_DataIsMissing"))
                            );
                    }
                }
                catch (Exception e)
                {
                    result = new UpgradeResult
                        (
                         new Notifications.Notification(Notifications.NotificationType.Error, Strings.T("Error"), Strings.T("Notification_FailedToLoadPlotData"), e.ToString())
                        );
                }
            }

            return result;
        }

        public void UpdateLimits(IEnumerable<Gardezo.Report.Version2.Limit> limits, IEnumerable<TestResult> results)
        {
            // Only Test items hold state and results; other items are left unchanged.
            if (Item is Test test)
            {
                // A new State copies every field of the current one except the limits, which are
                // replaced. It is appended to the bundle's states rather than replacing the old
                // one, and the test is repointed to its id.
                var state = new State(State.TestType, State.F1_kHz, State.F2_kHz, State.P1SP_dBm, State.P2SP_dBm, State.TxPort,
                        State.Band, State.Product, State.Rx_kHz, State.RxPort, State.Points, State.Step_kHz, State.Distance_m,
                        State.VF, State.Window, State.CableLoss_dB_per_m, limits);

                test.SetResults(results);
                Bundle.States.Add(state);
                test.StateId = state.Id;
                Bundle.Serialize();
            }
        }

        public void UpdatePlot(OxyPlot.PlotModel plotModel, PlotData plotData)
        {
            var plotModels = new List<OxyPlot.PlotModel>() { plotModel };

            // The bundle regenerates the item's assets from this single plot model and the given
            // data.
            Bundle.UpdateAssets(Bundle.Report, Item.ID, plotModels, plotData);

            // Image and thumbnail paths are refreshed as in Initialize; without a "Plot" asset
            // both are cleared.
            if (Item.Assets.ContainsKey("Plot"))
            {
                ImageFileName = Path.Combine(Bundle.Root, Item.Assets["Plot"]);
                var thumbFileName = Path.Combine(Bundle.Root, Bundle.THUMBNAIL_DIR, Path.GetFileName(ImageFileName));
                if (File.Exists(thumbFileName))
                {
                    ThumbnailFileName = thumbFileName;
                }
            }
            else
            {
                ImageFileName = null;
                ThumbnailFileName = null;
            }

            // Persists the updated assets and paths in the bundle.
            Bundle.Serialize();
        }
    }
}
