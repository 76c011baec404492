using Gardezo.CaaCommon;
using Gardezo.CaaCore;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.PimPalClient;
using Gardezo.Report;
using Gardezo.UnifyApi;
using Gardezo.UnifyShared.Data;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Unit = Gardezo.Platform.Units.Unit;
using OxyPlot;
using Gardezo.UnifyShared.Notifications;
using Gardezo.SpectralAnalysis;
using System.IO;
using System.Text.RegularExpressions;

namespace Gardezo.UnifyShared.Api
{
    public partial class UnifyApiServer : Server
    {
        /// <summary>
        /// Builds the API view of a test from channel 0 of the mode. Each trace is read in its own
        /// try block, so one failing trace adds an error message and is left out while the rest are
        /// still reported.
        /// </summary>
        private TestConfigurationResult GetTest(ModeViewModel modeViewModel)
        {
            var result = new TestConfigurationResult
            {
                ErrorMessages = new List<string>(),
                WarningMessages = new List<string>(),
                Test = new Test
                {
                    Id = modeViewModel.Id,
                    Name = modeViewModel.Name,
                    TriggerMode = modeViewModel.Model.Trigger.ToUnifyApi(),
                    Tags = (modeViewModel.TagsViewModel.Tags.Select(tvm => tvm.Tag)).ToList(),
                    Subplots = modeViewModel.Model.Channels[0].Subplots,
                    Traces = new List<Gardezo.UnifyApi.Trace>()
                }
            };

            foreach (var traceViewModel in modeViewModel.Channels[0].Traces)
            {
                try
                {
                    foreach (var configurationNotification in traceViewModel.ConfigurationErrors)
                    {
                        result.ErrorMessages.Add($"Trace Configuration Error: {traceViewModel.Model.Id} - {configurationNotification.Title}. {configurationNotification.Summary}");
                    }

                    foreach (var traceMathWarning in traceViewModel.Model.TraceMathWarnings)
                    {
                        result.WarningMessages.Add($"Trace Math Warning: {traceViewModel.Model.Id} - {traceMathWarning.Title}. {traceMathWarning.Summary}");
                    }

                    foreach (var traceLimitWarning in traceViewModel.Model.LimitWarnings)
                    {
                        result.WarningMessages.Add($"Trace Limit Warning: {traceViewModel.Model.Id} - {traceLimitWarning.Title}. {traceLimitWarning.Summary}");
                    }

                    //
                    // Channel
                    //

                    var xAxis = traceViewModel.Channel.Plot.Axes.FirstOrDefault(axis => axis.Traces.Contains(traceViewModel) && axis.Model.IsXAxis);
                    // xAxis and yAxis are expected to exist for every trace in the channel. A
                    // trace with no axis throws, and that is reported through the per-trace catch.
                    var yAxis = traceViewModel.Channel.Plot.Axes.FirstOrDefault(axis => axis.Traces.Contains(traceViewModel) && !axis.Model.IsXAxis);

                    var trace = new Gardezo.UnifyApi.Trace
                    {
                        Id = traceViewModel.Model.Id,
                        InstrumentType = traceViewModel.InstrumentType.ToUnifyApi(),
                        InstrumentModel = traceViewModel.InstrumentModel,
                        MeasurementType = traceViewModel.Type.ToUnifyApi(),
                        Ports = new List<int>(),
                        Group = traceViewModel.Model.Group + 1,
                        XAxis = new Gardezo.UnifyApi.Axis
                        {
                            UseRange = !xAxis.Model.IsAuto,
                            Unit = traceViewModel.XAxisUnit.ToUnifyApi(),
                            Range = new Gardezo.UnifyApi.Range
                            {
                                Start = xAxis.Minimum,
                                End = xAxis.Maximum
                            },
                            Locked = xAxis.IsLocked
                        },
                        YAxis = new Gardezo.UnifyApi.Axis
                        {
                            UseRange = !yAxis.Model.IsAuto,
                            Unit = traceViewModel.Format.ToUnifyApi(),
                            Range = new Gardezo.UnifyApi.Range
                            {
                                Start = yAxis.Minimum,
                                End = yAxis.Maximum
                            },
                            Locked = yAxis.IsLocked
                        },
                        //
                        // Trace
                        //
                        DTFCableLoss_dB_per_m = traceViewModel.DTFCableLoss_dB_per_m,
                        Duration_s = traceViewModel.Duration_s,
                        UseDuration = traceViewModel.UseDuration,
                        NumPoints = traceViewModel.NumPoints,
                        Tx1PowerSetpoint_dBm = traceViewModel.PowerSetpoint1_dBm,
                        Tx2PowerSetpoint_dBm = traceViewModel.PowerSetpoint2_dBm,
                        ProductName = traceViewModel.Products.Contains(traceViewModel.Product) ? traceViewModel.Product : null,
                        TimeMode = traceViewModel.TimeMode,
                        Range_m = Units.Convert(Unit.m, traceViewModel.DTFRange, traceViewModel.DistanceUnit),
                        RxBandName = traceViewModel.RxBand,
                        RxFrequencyStep_kHz = Units.Convert(Unit.Hz, traceViewModel.RxSweepStep, traceViewModel.FrequencyUnit),
                        RxFrequencyRange_kHz = new Gardezo.UnifyApi.Range
                        {
                            Start = Units.Convert(Unit.Hz, traceViewModel.RxStartFrequency, traceViewModel.FrequencyUnit),
                            End = Units.Convert(Unit.Hz, traceViewModel.RxStopFrequency, traceViewModel.FrequencyUnit)
                        },
                        FrequencyRange_kHz = new Gardezo.UnifyApi.Range
                        {
                            Start = Units.Convert(Unit.Hz, traceViewModel.StartFrequency, traceViewModel.FrequencyUnit),
                            End = Units.Convert(Unit.Hz, traceViewModel.StopFrequency, traceViewModel.FrequencyUnit)
                        },
                        Tx1FrequencyRange_kHz = new Gardezo.UnifyApi.Range
                        {
                            Start = Units.Convert(Unit.Hz, traceViewModel.TxStartFrequency1, traceViewModel.FrequencyUnit),
                            End = Units.Convert(Unit.Hz, traceViewModel.TxStopFrequency1, traceViewModel.FrequencyUnit)
                        },
                        Tx2FrequencyRange_kHz = new Gardezo.UnifyApi.Range
                        {
                            Start = Units.Convert(Unit.Hz, traceViewModel.TxStartFrequency2, traceViewModel.FrequencyUnit),
                            End = Units.Convert(Unit.Hz, traceViewModel.TxStopFrequency2, traceViewModel.FrequencyUnit)
                        },
                        VelocityFactor = traceViewModel.DTFVelocityFactor,
                        TraceMath = traceViewModel.TraceMath.Description,
                        Tags = traceViewModel.Model.Tags.ToList(),
                        TraceLimits = new List<TraceLimit>()
                    };

                    // Add port indexes to trace
                    int? port0Index = UserStateModel.PortNameToNumber(traceViewModel.Port1?.Name);
                    // Ports are listed only for names that map to a number, so the list may hold
                    // 0, 1 or 2 entries.
                    if (port0Index != null)
                        trace.Ports.Add((int)port0Index);

                    int? port1Index = UserStateModel.PortNameToNumber(traceViewModel.Port2?.Name);
                    if (port1Index != null)
                        trace.Ports.Add((int)port1Index);


                    if (traceViewModel.Model.HoldEnabled)
                    {
                        trace.HoldFunction = (traceViewModel.HoldFunction == TraceHoldFunction.Min) ? HoldFunction.Min : HoldFunction.Max;
                    }
                    else
                    {
                        trace.HoldFunction = HoldFunction.None;
                    }

                    //
                    // Limits
                    //
                    foreach (var limit in traceViewModel.Limits)
                    {
                        trace.TraceLimits.Add(new TraceLimit
                        {
                            Enabled = limit.IsEnabled,
                            Limit = limit.Model.ToUnifyApi()
                        });
                    }

                    //
                    // Markers
                    //
                    trace.Markers = new List<Marker>();
                    foreach (var marker in traceViewModel.Markers)
                    {
                        Marker newMarker = new Marker
                        {
                            Id = marker.Model.Id,
                            Type = marker.Model.Type.ToUnifyApi(out var searchType),
                            SearchType = searchType,
                            IsVisible = marker.Model.IsVisible,
                            Reference1 = marker.Reference.IsOrigin ? "" : marker.Reference.FullText,
                            Reference2 = "",
                            XTarget = (searchType == MarkerSearchType.NearestToTarget) ? marker.Model.XValue : null,
                            YTarget = null,
                            YThreshold = (searchType == MarkerSearchType.NearestToTarget) ? marker.Model.YValue : null,
                            XUnit = marker.Model.XUnit.ToUnifyApi(),
                            YUnit = marker.Model.Format.ToUnifyApi(),
                            XOffset = null,
                        };
                        trace.Markers.Add(newMarker);
                    }

                    foreach (var message in traceViewModel.Port1Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - ports[0]: {message}");
                    foreach (var message in traceViewModel.Port2Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - ports[1]: {message}");
                    foreach (var message in traceViewModel.ProductValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - product: {message}");
                    foreach (var message in traceViewModel.TxStartFrequency1Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - txStartFrequency1_kHz: {message}");
                    foreach (var message in traceViewModel.TxStopFrequency1Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - txStopFrequency1_kHz: {message}");
                    foreach (var message in traceViewModel.TxStartFrequency2Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - txStartFrequency2_kHz: {message}");
                    foreach (var message in traceViewModel.TxStopFrequency2Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - txStopFrequency2_kHz: {message}");
                    foreach (var message in traceViewModel.PowerSetpoint1Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - powerSetpoint1_dBm: {message}");
                    foreach (var message in traceViewModel.PowerSetpoint2Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - powerSetpoint2_dBm: {message}");
                    foreach (var message in traceViewModel.DTFRangeValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - range_m: {message}");
                    foreach (var message in traceViewModel.DTFVelocityFactorValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - velocityFactor: {message}");
                    foreach (var message in traceViewModel.DTFCableLossValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - dtfCableLoss_dB_per_m: {message}");
                    foreach (var message in traceViewModel.StartFrequencyValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - startFrequency_kHz: {message}");
                    foreach (var message in traceViewModel.StopFrequencyValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - stopFrequency_kHz: {message}");
                    foreach (var message in traceViewModel.NumPointsValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {trace.Id} - numPoints: {message}");

                    result.Test.Traces.Add(trace);
                }
                catch (Exception e)
                {
                    result.ErrorMessages.Add(e.ToString());
                }
            }

            // Warnings do not affect Success. Only error messages do.
            result.Success = result.ErrorMessages.Count == 0;
            return result;
        }

        /// <summary>
        /// Resets a newly added mode: a placeholder name, no tags and a single subplot.
        /// </summary>
        private void RecycleTest(ModeViewModel modeViewModel)
        {

            modeViewModel.Name = "API Test";
            modeViewModel.Model.Tags.Clear();
            modeViewModel.Model.Channels[0].Subplots = 1;
        }

        /// <summary>
        /// Returns a trace to its defaults. That means no enabled limits, no markers, and a fixed
        /// default configuration for instrument, measurement and sweep.
        /// </summary>
        private void RecycleTrace(TraceViewModel traceViewModel)
        {
            //
            // Clear traces limits
            //

            List<LimitViewModel> tempList = new List<LimitViewModel>(traceViewModel.EnabledLimits);
            foreach (var limit in tempList)
            {
                LimitViewModel temp = traceViewModel.EnabledLimits.First(l => l.Model.Id == limit.Model.Id);
                if (temp != null)
                {
                    temp.IsEnabled = false;
                }
            }

            //
            // Clear traces markers
            //
            if (traceViewModel.Markers?.Count > 0)
            {
                // Markers are removed from the highest index down, so the indices still to be
                // removed do not shift.
                for (int i = traceViewModel.Markers.Count - 1; i >= 0; i--)
                {
                    traceViewModel.Model.RemoveMarker(i);
                }
            }

            //
            // Reset defaults for trace configuration
            //
            traceViewModel.Model.Set(Gardezo.UnifyShared.Enums.InstrumentType.IVA, Gardezo.Platform.MeasurementType.Spectrum, Unit.dB, null, false, null, null, null, null, null, null, null, 43, 43, 0, 100, 0.82);
            // The default sweep values are converted between frequencyHz and the trace's display
            // frequency unit.
            traceViewModel.StartFrequency = Units.Convert(traceViewModel.FrequencyUnit, 54000, Unit.Hz);
            traceViewModel.StopFrequency = Units.Convert(traceViewModel.FrequencyUnit, 4.1e+06, Unit.Hz);
            traceViewModel.NumPoints = 201;
            traceViewModel.Duration_s = 30;
            traceViewModel.Model.Tags.Clear();
            traceViewModel.Model.ClearTraceMath();
            traceViewModel.Model.Offset_dB = 0;
            traceViewModel.Model.Group = 0;
            traceViewModel.Model.HoldEnabled = false;
            traceViewModel.Model.HoldFunction = TraceHoldFunction.Max;
            traceViewModel.Model.UseDuration = false;
        }

        /// <summary>
        /// Configures a test.
        /// </summary>
        /// <param name="test">A collection of measurements and their configurations.  Regardless of the configuration mode, an error is returned if test is invalid.</param>
        /// <param name="configurationMode">Determines the way unspecified configuration is handled.</param>
        /// <returns>An object summarizing the result of the call.</returns>
        public override TestConfigurationResult ConfigureTest(string connectionId, Gardezo.UnifyApi.Test test, ConfigurationMode configurationMode)
        {
            // Success stays false on the early exits below.
            var result = new TestConfigurationResult
            {
                ErrorMessages = new List<string>(),
                WarningMessages = new List<string>(),
                Success = false
            };

            //
            // Early-exit checks
            //
            if (test.Traces != null && test.Traces.Count == 0)
            {
                result.ErrorMessages.Add("A test must contain at least one measurement.");
                return result;
            }
            // More than 8 traces is rejected before any test is created.
            if (test.Traces != null && test.Traces.Count > 8)
            {
                result.ErrorMessages.Add("A test may not contain more than 8 measurements.");
                return result;
            }

            //
            // Identify / Create test
            //
            ModeModel modeModel = null;
            ModeViewModel modeViewModel = null;

            // All view-model changes run on the main thread. Wait blocks this API call until they
            // finish, so the result reflects the applied state.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                //
                // Create
                //

                if (modeViewModel == null)
                {
                    // okay, we can't identify our test, so we have to make a new one

                    modeModel = new ModeModel(m_configurationManager.AppState, m_userState, null);
                    modeModel.AddChannel(new ChannelModel(modeModel, 1));
                    modeViewModel = m_userState.AddMode(modeModel);
                    RecycleTest(modeViewModel);
                    // Naming order is the supplied Name first, then a non-empty Id, then a
                    // timestamped "API Test" name. Clearing the name first discards the "API Test"
                    // name set by RecycleTest.
                    modeViewModel.Name = null;
                    if (test.Name != null) modeViewModel.Name = test.Name;
                    if (modeViewModel.Name == null)
                    {
                        if (test.Id != null && test.Id.Length > 0)
                        {

                            modeViewModel.Name = test.Id;
                        }
                        else
                        {
                            modeViewModel.Name = $"API Test {DateTime.Now}";
                        }
                    }
                }

                if (test.TriggerMode != null) modeViewModel.Model.Trigger = ((TriggerMode)test.TriggerMode).FromUnifyApi();
                if (test.Tags != null) { modeViewModel.Model.Tags.Clear(); foreach (var tag in test.Tags) modeViewModel.Model.Tags.Add(tag); }
                if (test.Subplots != null) modeViewModel.Model.Channels[0].Subplots = (int)test.Subplots;

                var needToLoopAgain = new List<(TraceViewModel, String)>();


                // The channel is padded up to the 8 traces a test may hold, so that every incoming
                // index has a view-model trace to pair with.
                while (modeViewModel.Channels[0].Traces.Count < 8)
                {
                    modeViewModel.Channels[0].AddTrace();
                }

                //
                // sort incoming traces in order
                //
                if ((result.ErrorMessages.Count == 0) && (test.Traces?.Count > 0))
                {
                    // Incoming traces are put in ordinal string order of Id so that entry i pairs
                    // with the i-th view-model trace below. With string ordering, "Tr10" sorts
                    // before "Tr2". The sort is skipped when limit-version checks have already
                    // added errors.
                    test.Traces = test.Traces.OrderBy(trace => trace.Id).ToList();
                }

                //
                // set traces above the traces sent
                //
                for (int i = 0; i < modeViewModel.Channels[0].Traces.Count; ++i)
                {
                    bool isUnassigned = test.Traces == null || i >= test.Traces.Count;
                    // Only entries whose Id starts with "Tr" are treated as API traces. Any other
                    // Id, or a slot past the end of the incoming list, is reset to defaults and
                    // keeps its position index as its Id.
                    bool isUnassignedApiTrace = isUnassigned || !test.Traces[i].Id.StartsWith("Tr");
                    if (isUnassignedApiTrace)
                    {
                        RecycleTrace(modeViewModel.Channels[0].Traces[i]);
                    }
                }

                // outIter walks test.Traces in step with the channel's traces. It must advance on
                // every path, including skipped slots, or later entries would pair with the wrong
                // trace.
                int outIter = 0;
                foreach (var traceViewModel in modeViewModel.Channels[0].Traces)
                {
                    bool isUnassigned = test.Traces == null || outIter >= test.Traces.Count;
                    bool isUnassignedApiTrace = isUnassigned || !test.Traces[outIter].Id.StartsWith("Tr");

                    if (isUnassignedApiTrace)
                    {
                        ++outIter;
                        continue;
                    }

                    //
                    // Trace Properties
                    //

                    var apiProduct = test.Traces[outIter].ProductName;
                    if ((apiProduct != null) && (apiProduct != traceViewModel.Product))
                        traceViewModel.Product = apiProduct;

                    // Ports are numbered as GetTest reports them: the first is Port1, the second Port2.
                    var ports = test.Traces[outIter].Ports;
                    if (ports != null && ports.Count > 0) traceViewModel.Port1 = traceViewModel.Ports.FirstOrDefault(p => p.Name == UserStateModel.PortNumberToName(ports[0]));
                    if (ports != null && ports.Count > 1) traceViewModel.Port2 = traceViewModel.Ports.FirstOrDefault(p => p.Name == UserStateModel.PortNumberToName(ports[1]));
                    // An instrument type whose name has no matching enum value leaves the current
                    // type unchanged.
                    if (test.Traces[outIter].InstrumentType != null) traceViewModel.InstrumentType = Enum.TryParse<Gardezo.UnifyShared.Enums.InstrumentType>(((Gardezo.UnifyApi.InstrumentType)test.Traces[outIter].InstrumentType).ToString(), out var instrumentType) ? instrumentType : traceViewModel.InstrumentType;
                    if (test.Traces[outIter].InstrumentModel != null) traceViewModel.InstrumentModel = test.Traces[outIter].InstrumentModel;
                    if (test.Traces[outIter].MeasurementType != null) traceViewModel.Type = ((Gardezo.UnifyApi.MeasurementType)test.Traces[outIter].MeasurementType).FromUnifyApi();
                    // Incoming tags are placed ahead of existing tags. Existing tags are kept, and
                    // duplicates are not removed.
                    if (test.Traces[outIter].Tags != null) { var existing = traceViewModel.Model.Tags.ToList(); traceViewModel.Model.Tags.Clear(); foreach (var tag in test.Traces[outIter].Tags.Concat(existing)) traceViewModel.Model.Tags.Add(tag); }
                    // This converts a 1-based API group to the model's 0-based group. An API group
                    // of 0 would become -1.
                    if (test.Traces[outIter].Group != null) traceViewModel.Model.Group = (Int32)(test.Traces[outIter].Group - 1);

                    //
                    // Limits
                    //

                    foreach (var limitModel in traceViewModel.Limits)
                    {
                        // All limits are disabled first, so that only the limits named in this
                        // request end up enabled on the trace.
                        limitModel.IsEnabled = false;
                    }

                    if ((test.Traces[outIter].TraceLimits != null) && (traceViewModel.Limits != null))
                    {
                        // Each incoming limit is matched by Id, or by its fields when it has none
                        // (FindMatchingLimit), and enabled as requested.
                        foreach (var traceLimit in test.Traces[outIter].TraceLimits)
                        {
                            if (traceLimit?.Limit == null) continue;
                            var limitViewModel = FindMatchingLimit(traceLimit.Limit, traceViewModel);
                            if (limitViewModel == null)
                            {
                                result.ErrorMessages.Add("Unable to find matching limit.\n");
                                continue;
                            }
                            limitViewModel.IsEnabled = traceLimit.Enabled ?? true;
                        }
                    }

                    //
                    // Markers
                    //

                    if (test.Traces[outIter].Markers != null)
                    {
                        // Incoming markers fill the trace's markers in order.
                        int markerIndex = 0;
                        foreach (var marker in test.Traces[outIter].Markers)
                        {
                            if (marker == null) continue;
                            if (markerIndex >= traceViewModel.Model.Markers.Count) break;
                            var markerModel = traceViewModel.Model.Markers[markerIndex++];

                            if (marker.IsVisible != null) markerModel.IsVisible = (bool)marker.IsVisible;
                            if (marker.Type != null) markerModel.Type = ((Gardezo.UnifyApi.MarkerType)marker.Type).FromUnifyApi(marker.SearchType);
                            if (marker.YThreshold != null) markerModel.YValue = (System.Double)marker.YThreshold;
                            if (marker.XTarget != null) { markerModel.XValue = (double)marker.XTarget; }
                            if (marker.YTarget != null) { markerModel.YValue = (double)marker.YTarget; }
                        }
                    }

                    //
                    // Axis
                    //

                    var xAxis = traceViewModel.Channel.Plot.Axes.FirstOrDefault(axis => axis.Traces.Contains(traceViewModel) && axis.Model.IsXAxis);
                    var yAxis = traceViewModel.Channel.Plot.Axes.FirstOrDefault(axis => axis.Traces.Contains(traceViewModel) && !axis.Model.IsXAxis);

                    if (test.Traces[outIter].XAxis != null)
                    {
                        xAxis.Model.Unit = test.Traces[outIter].XAxis.Unit == null ? xAxis.Model.Unit : ((Gardezo.UnifyApi.Unit)test.Traces[outIter].XAxis.Unit).FromUnifyApi();
                        if (test.Traces[outIter].XAxis.UseRange != null) xAxis.Model.IsAuto = !(bool)test.Traces[outIter].XAxis.UseRange;

                        // A locked axis keeps its range. The lock flag itself is applied after
                        // this check, so a lock sent in the same request does not block that
                        // request's range.
                        if (xAxis.IsLocked)
                        {
                            result.WarningMessages.Add("X axis is locked, not applying X range");
                        }
                        else
                        {
                            if (test.Traces[outIter].XAxis.Range != null)
                            {
                                if ((test.Traces[outIter].XAxis.Range.Start != null) && (test.Traces[outIter].XAxis.Range.End != null))
                                {
                                    // The comparison uses the axis's current bounds, converted
                                    // from the axis unit, rather than the requested Start and End.
                                    var xRange_kHz = new Gardezo.UnifyApi.Range
                                    {
                                        Start = Units.Convert(xAxis.Model.Unit, (double)xAxis.Minimum, Unit.Hz),
                                        End = Units.Convert(xAxis.Model.Unit, (double)xAxis.Maximum, Unit.Hz)
                                    };

                                    if ((xRange_kHz.Start < test.Traces[outIter].MinFrequency_kHz()) || (xRange_kHz.End > test.Traces[outIter].MaxFrequency_kHz()))
                                    {
                                        result.WarningMessages.Add("X axis range bounds are outside of sweep frequency range, not using X range");
                                    }
                                    else
                                    {
                                        xAxis.Minimum = (double)test.Traces[outIter].XAxis.Range.Start;
                                        xAxis.Maximum = (double)test.Traces[outIter].XAxis.Range.End;

                                        // The view is zoomed to the new range.
                                        xAxis.Model.Axis.Zoom(xAxis.Minimum, xAxis.Maximum);
                                    }
                                }
                                else
                                {
                                    result.WarningMessages.Add("X axis range missing start or end, not using X range");
                                }
                            }
                        }
                        // The lock is applied after the range, so a request can set a range and
                        // lock it in one call.
                        if (test.Traces[outIter].XAxis.Locked != null) xAxis.IsLocked = (bool)test.Traces[outIter].XAxis.Locked;
                    }

                    if (test.Traces[outIter].YAxis != null)
                    {
                        yAxis.Model.Unit = test.Traces[outIter].YAxis.Unit == null ? yAxis.Model.Unit : ((Gardezo.UnifyApi.Unit)test.Traces[outIter].YAxis.Unit).FromUnifyApi();
                        if (test.Traces[outIter].YAxis.UseRange != null) yAxis.Model.IsAuto = !(bool)test.Traces[outIter].YAxis.UseRange;
                        // Same rules as the X axis. A locked Y axis keeps its range, with only a
                        // warning added.
                        if (yAxis.IsLocked)
                        {
                            result.WarningMessages.Add("Y axis is locked, not applying height range");
                        }
                        else
                        {
                            if (test.Traces[outIter].YAxis.Range != null)
                            {
                                if ((test.Traces[outIter].YAxis.Range.Start != null) && (test.Traces[outIter].YAxis.Range.End != null))
                                {
                                    var yRange_kHz = new Gardezo.UnifyApi.Range
                                    {
                                        Start = Units.Convert(yAxis.Model.Unit, (double)yAxis.Minimum, Unit.Hz),
                                        End = Units.Convert(yAxis.Model.Unit, (double)yAxis.Maximum, Unit.Hz)
                                    };

                                    if ((yRange_kHz.Start < test.Traces[outIter].MinFrequency_kHz()) || (yRange_kHz.End > test.Traces[outIter].MaxFrequency_kHz()))
                                    {
                                        result.WarningMessages.Add("Y axis range bounds are outside of sweep frequency range, not using Y range");
                                    }
                                    else
                                    {
                                        yAxis.Minimum = (double)test.Traces[outIter].YAxis.Range.Start;
                                        yAxis.Maximum = (double)test.Traces[outIter].YAxis.Range.End;

                                        // The view is zoomed to the new range.
                                        yAxis.Model.Axis.Zoom(yAxis.Minimum, yAxis.Maximum);
                                    }

                                }
                                else
                                {
                                    result.WarningMessages.Add("Y axis range missing start or end, not using height range");
                                }
                            }
                        }
                        if (test.Traces[outIter].YAxis.Locked != null) yAxis.IsLocked = (bool)test.Traces[outIter].YAxis.Locked;
                    }

                    //
                    // Trace Properties 3
                    //

                    if (test.Traces[outIter].DTFCableLoss_dB_per_m != null) traceViewModel.DTFCableLoss_dB_per_m = (System.Double)test.Traces[outIter].DTFCableLoss_dB_per_m;
                    if (test.Traces[outIter].Duration_s != null) traceViewModel.Duration_s = (System.Int32)test.Traces[outIter].Duration_s;
                    if (test.Traces[outIter].UseDuration != null) traceViewModel.UseDuration = (System.Boolean)test.Traces[outIter].UseDuration;
                    if (test.Traces[outIter].Tx1PowerSetpoint_dBm != null) traceViewModel.PowerSetpoint1_dBm = (System.Double)test.Traces[outIter].Tx1PowerSetpoint_dBm;
                    if (test.Traces[outIter].Tx2PowerSetpoint_dBm != null) traceViewModel.PowerSetpoint2_dBm = (System.Double)test.Traces[outIter].Tx2PowerSetpoint_dBm;
                    if (test.Traces[outIter].TimeMode != null) traceViewModel.TimeMode = (System.Boolean)test.Traces[outIter].TimeMode;
                    if (test.Traces[outIter].RxBandName != null) traceViewModel.RxBand = (System.String)test.Traces[outIter].RxBandName;
                    if (test.Traces[outIter].RxFrequencyStep_kHz != null) traceViewModel.RxSweepStep = (System.Double)test.Traces[outIter].RxFrequencyStep_kHz;
                    // A range that is present but missing Start or End throws at the cast.
                    // Ranges arrive in kHz; the view model holds them in its frequency unit.
                    var rxRange = test.Traces[outIter].RxFrequencyRange_kHz ?? test.Traces[outIter].FrequencyRange_kHz;
                    if (rxRange != null) { traceViewModel.StartFrequency = Units.Convert(traceViewModel.FrequencyUnit, (System.Double)rxRange.Start, Unit.kHz); traceViewModel.StopFrequency = Units.Convert(traceViewModel.FrequencyUnit, (System.Double)rxRange.End, Unit.kHz); }
                    if (test.Traces[outIter].Tx1FrequencyRange_kHz != null) { traceViewModel.TxStartFrequency1 = Units.Convert(traceViewModel.FrequencyUnit, (System.Double)test.Traces[outIter].Tx1FrequencyRange_kHz.Start, Unit.kHz); traceViewModel.TxStopFrequency1 = Units.Convert(traceViewModel.FrequencyUnit, (System.Double)test.Traces[outIter].Tx1FrequencyRange_kHz.End, Unit.kHz); }
                    if (test.Traces[outIter].Tx2FrequencyRange_kHz != null) { traceViewModel.TxStartFrequency2 = Units.Convert(traceViewModel.FrequencyUnit, (System.Double)test.Traces[outIter].Tx2FrequencyRange_kHz.Start, Unit.kHz); traceViewModel.TxStopFrequency2 = Units.Convert(traceViewModel.FrequencyUnit, (System.Double)test.Traces[outIter].Tx2FrequencyRange_kHz.End, Unit.kHz); }
                    if (test.Traces[outIter].VelocityFactor != null) traceViewModel.DTFVelocityFactor = (System.Double)test.Traces[outIter].VelocityFactor;
                    if (test.Traces[outIter].NumPoints != null) traceViewModel.NumPoints = (Int32)test.Traces[outIter].NumPoints;

                    if (test.Traces[outIter].TraceMath != null)
                    {
                        // An expression is only reparsed when it differs from the current one. If
                        // it parses but its Description still differs afterwards, that is reported
                        // as an error.
                        if (traceViewModel.TraceMath.Description != test.Traces[outIter].TraceMath)
                        {
                            var traceMath = traceViewModel.TraceMathOptions.FirstOrDefault(o => o.Description == test.Traces[outIter].TraceMath);
                            if (traceMath == null)
                            {
                                result.ErrorMessages.Add("Expression was not parsed.");
                            }
                            else
                            {
                                traceViewModel.TraceMath = traceMath;
                            }
                            if (traceViewModel.TraceMath.Description != test.Traces[outIter].TraceMath)
                            {
                                result.ErrorMessages.Add("Check the expression for errors.");
                            }
                        }
                    }

                    if ((test.Traces[outIter].HoldFunction != null))
                    {
                        // Sending HoldFunction None turns hold off. Any other value turns hold on,
                        // with Min mapped to Min and everything else mapped to Max.
                        traceViewModel.Model.HoldEnabled = (HoldFunction)test.Traces[outIter].HoldFunction != HoldFunction.None;
                        if (traceViewModel.Model.HoldEnabled)
                        {
                            traceViewModel.HoldFunction = (HoldFunction)test.Traces[outIter].HoldFunction == HoldFunction.Min ? TraceHoldFunction.Min : TraceHoldFunction.Max;
                        }
                    }

                    //
                    // Messages
                    //

                    foreach (var message in traceViewModel.Port1Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - ports[0]: {message}");
                    foreach (var message in traceViewModel.Port2Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - ports[1]: {message}");
                    foreach (var message in traceViewModel.ProductValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - product: {message}");
                    foreach (var message in traceViewModel.TxStartFrequency1Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - txStartFrequency1_kHz: {message}");
                    foreach (var message in traceViewModel.TxStopFrequency1Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - txStopFrequency1_kHz: {message}");
                    foreach (var message in traceViewModel.TxStartFrequency2Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - txStartFrequency2_kHz: {message}");
                    foreach (var message in traceViewModel.TxStopFrequency2Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - txStopFrequency2_kHz: {message}");
                    foreach (var message in traceViewModel.PowerSetpoint1Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - powerSetpoint1_dBm: {message}");
                    foreach (var message in traceViewModel.PowerSetpoint2Validator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - powerSetpoint2_dBm: {message}");
                    foreach (var message in traceViewModel.DTFRangeValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - range_m: {message}");
                    foreach (var message in traceViewModel.DTFVelocityFactorValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - velocityFactor: {message}");
                    foreach (var message in traceViewModel.DTFCableLossValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - dtfCableLoss_dB_per_m: {message}");
                    foreach (var message in traceViewModel.StartFrequencyValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - startFrequency_kHz: {message}");
                    foreach (var message in traceViewModel.StopFrequencyValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - stopFrequency_kHz: {message}");
                    foreach (var message in traceViewModel.NumPointsValidator.ErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - numPoints: {message}");


                    ++outIter;
                }
            }).Wait();

            //
            // Report the resulting test configuration
            //
            if (modeViewModel != null)
            {
                // The reported test is re-read from the view models, so it shows the values
                // actually applied. Its errors and warnings are appended to those from
                // configuration.
                var testResult = GetTest(modeViewModel);
                result.Test = testResult.Test;
                ((List<string>)result.ErrorMessages).AddRange(testResult.ErrorMessages);
                ((List<string>)result.WarningMessages).AddRange(testResult.WarningMessages);
            }

            // Success is false if any step added an error, even though the test was still created
            // and partly configured.
            result.Success = result.ErrorMessages.Count == 0;

            //
            // Select (active) test
            //
            try
            {
                // Selecting the test happens after the result is built. A failure here is only
                // logged and does not change the result.
                if (!String.IsNullOrEmpty(test.Id))
                {
                    SetSelectedTest(connectionId, test.Id);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to select Test {test.Id}. {e}");
            }

            return result;
        }

        public override void RemoveTest(string connectionId, string testId)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                // First throws when no test has this Id. The exception is raised inside the
                // dispatcher call.
                var tuple = m_userState.Modes.First(m => m.Item1.Id == testId);
                ModeModel modeModel = tuple.Item1;
                ModeViewModel modeViewModel = tuple.Item2;
                if (modeModel != null)
                {
                    m_userState.RemoveMode(modeModel);
                }
            }).Wait();
        }

        public override IList<string> GetStates(string connectionId)
        {
            var stateManagerViewModel = new StateManagerViewModel();
            stateManagerViewModel.RefreshStateFileList();
            // The text before ".ivs" is returned. For example, "Bench.ivs" becomes "Bench".
            return stateManagerViewModel.States
                .Select(s => s.Name.Split(new[] { ".ivs" }, StringSplitOptions.RemoveEmptyEntries)[0])
                .ToList();
        }

        public override void LoadState(string connectionId, string name)
        {
            var stateManagerViewModel = new StateManagerViewModel();
            stateManagerViewModel.RefreshStateFileList();

            // make sure the name ends with the correct suffix
            if (!name.EndsWith(".ivs"))
                name += ".ivs";

            var possibleState = stateManagerViewModel.States.FirstOrDefault(s => s.Name == name);
            // An unknown name is silently ignored.
            if (possibleState != null)
            {
                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    m_configurationManager.ChangeUserStateDatabasePath(name);
                }).Wait();
            }
        }

        public override string NewState(string connectionId, string name)
        {
            //
            // Create a new state
            //
            var viewModel = new StateManagerViewModel();
            string stateFileName = null;
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    // Without a name, a timestamped name starting with "Api_" is generated.
                    name = $"Api_{DateTime.Now.ToString("yyyyMMMdd_hhmmsst")}";
                }

                string error = viewModel.ValidateStateTitle(name);
                if (error != null)
                    throw new Exception("Error validating state file name.\n" + error);

                viewModel.StateTitle = name;
                viewModel.SelectedOption = viewModel.QuickstartOptions.FirstOrDefault(q => q.Type == StateManagerViewModel.StateTemplateType.Blank);
                stateFileName = viewModel.AddStateFromOptions();

                if (stateFileName != null)
                    m_configurationManager.ChangeUserStateDatabasePath(stateFileName);
            }).Wait();

            // This returns the state title, not the file name that AddStateFromOptions produced.
            return name;
        }

        public override void DeleteState(string connectionId, string name)
        {
            var stateManagerViewModel = new StateManagerViewModel();
            stateManagerViewModel.RefreshStateFileList();

            // make sure the name ends with the correct suffix
            if (!name.EndsWith(".ivs"))
                name += ".ivs";

            var stateFileInfo = stateManagerViewModel.States.FirstOrDefault(s => s.Name == name);
            if (stateFileInfo != null)
            {
                // When the active state is deleted, the app first switches to another state.
                // Deleting the only state throws and nothing is deleted.
                if (m_configurationManager.AppState.UserStateDatabaseFileName == stateFileInfo.Name)
                {
                    var selectedState = stateManagerViewModel.States.FirstOrDefault(s => s.Name != name);
                    if (selectedState == null)
                    {
                        throw new Exception("Cannot delete state, must have at least one state.");
                    }

                    AppResources.MainThreadDispatcher.Invoke(() =>
                    {
                        m_configurationManager.ChangeUserStateDatabasePath(selectedState.Name);
                    }).Wait();
                }

                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    // The file is deleted only after the switch, so the active database is never
                    // the file being removed.
                    File.Delete(stateFileInfo.FullName);
                }).Wait();
            }
        }

        public override void RenameState(string connectionId, string oldName, string newName)
        {

            var viewModel = new StateManagerViewModel();
            // The new name is validated before the rename is attempted. Both failures throw rather
            // than returning a result.
            string error = viewModel.ValidateStateTitle(newName);
            if (error != null)
                throw new Exception("Error validating state file name.\n" + error);

            if (!m_configurationManager.RenameUserStateDatabasePath(oldName, newName))
                throw new Exception("Error renaming state file.");
        }

        public override SettingsConfigurationResult SetSettings(string connectionId, Gardezo.UnifyApi.Settings settings)
        {
            var errors = new List<string>();

            // Settings are all-or-nothing. Any validation error means nothing is applied.
            ValidateSettings(settings, errors);

            if (errors.Count == 0)
            {
                // Missing report settings are treated as an empty set, so only the top-level
                // fields apply.
                if (settings.ReportSettings == null)
                    settings.ReportSettings = new ReportSettings();

                // Null fields leave the current values unchanged.
                if (settings.ReportSettings.ContactDetails != null)
                    m_configurationManager.AppState.ContactDetails = settings.ReportSettings.ContactDetails;

                if (settings.ReportSettings.ContactName != null)
                    m_configurationManager.AppState.ContactName = settings.ReportSettings.ContactName;

                if (settings.ReportSettings.Orientation != null)
                    m_configurationManager.AppState.ReportLayout = settings.ReportSettings.Orientation.Value.FromUnifyApi();

                if (settings.ReportSettings.PimUnit != null)
                    m_configurationManager.AppState.PIMUnit = settings.ReportSettings.PimUnit.Value.FromUnifyApi();

                if (settings.BeepOnFailure != null)
                    m_configurationManager.AppState.BeepOnFail = settings.BeepOnFailure.Value;

                if (settings.DistanceUnit != null)
                    m_configurationManager.AppState.DistanceUnit = settings.DistanceUnit.Value.FromUnifyApi();

                if (settings.FrequencyUnit != null)
                    m_configurationManager.AppState.FrequencyUnit = settings.FrequencyUnit.Value.FromUnifyApi();

                if (settings.TimeUnit != null)
                    m_configurationManager.AppState.TimeUnit = settings.TimeUnit.Value.FromUnifyApi();

            }

            // The returned Settings always show the stored values, including when validation
            // failed.
            return new SettingsConfigurationResult
            {
                Settings = GetSettings(null),
                ErrorMessages = errors,
                Success = errors.Count == 0
            };
        }

        public override Gardezo.UnifyApi.Settings GetSettings(string connectionId)
        {
            return new Gardezo.UnifyApi.Settings
            {
                ReportSettings = new ReportSettings
                {
                    ContactDetails = m_configurationManager.AppState.ContactDetails,
                    ContactName = m_configurationManager.AppState.ContactName,
                    Orientation = m_configurationManager.AppState.ReportLayout.ToUnifyApi(),
                    PimUnit = m_configurationManager.AppState.PIMUnit.ToUnifyApi()
                },
                BeepOnFailure = m_configurationManager.AppState.BeepOnFail,
                DistanceUnit = m_configurationManager.AppState.DistanceUnit.ToUnifyApi(),
                FrequencyUnit = m_configurationManager.AppState.FrequencyUnit.ToUnifyApi(),
                TimeUnit = m_configurationManager.AppState.TimeUnit.ToUnifyApi()
            };
        }

        public override IStreamSource<Byte[]> GetReportLogo(string connectionId)
        {
            // Without a stored logo, an empty stream is returned with no content-type.
            if (m_configurationManager.AppState.Logo != null)
            {
                // The logo is stored as a Base64 file. Its extension decides the content-type that
                // is sent.
                var file = Base64File.Decode(m_configurationManager.AppState.Logo);
                var stream = new MemoryStream(file.Data);
                return Gardezo.UnifyApi.Blob.UploadFromStream(stream, new Dictionary<string, string>
                {
                    { "content-type", file.FileExtension.ToContentType() }
                }, null);
            }
            else
                return Gardezo.UnifyApi.Blob.UploadFromStream(new MemoryStream(), new Dictionary<string, string>(), null);
        }
    }
}
