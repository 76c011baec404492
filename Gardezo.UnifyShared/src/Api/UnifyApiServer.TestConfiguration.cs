/*
 * Translates between the Unify API's test, trace, marker and settings objects and the
 * application's mode, trace, limit and marker view models. It also manages the saved state files.
 * ConfigureTest creates a new mode and resets its traces with RecycleTest and RecycleTrace. It
 * then applies each incoming trace to the channel slot at the same position, with all of that work
 * run on the main-thread dispatcher. Once that work finishes, it calls GetTest to read the
 * resulting configuration back and merges GetTest's error and warning messages into its own
 * result. The state methods use StateManagerViewModel to list state files carrying the ".ivs"
 * suffix and m_configurationManager to switch, rename or delete them. SetSettings copies the
 * non-null fields into AppState and returns what GetSettings reads back.
 */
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
        /// Reads channel 0 of the mode back into an API Test. Each trace's configuration errors,
        /// trace-math warnings and limit warnings are collected first, then the trace is built,
        /// then its validator messages are added. Success is true only when no error message was
        /// gathered; warnings never affect it.
        /// </summary>
        private TestConfigurationResult GetTest(ModeViewModel modeViewModel)
        {
            // Test-level fields come straight from the view model. Tags are projected from the tag
            // view models into a new list, and Subplots is read from the model's first channel.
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

            // Only the first channel is read; traces on any other channel are not reported.
            foreach (var traceViewModel in modeViewModel.Channels[0].Traces)
            {
                // The whole per-trace conversion sits inside this try, so one trace that throws
                // adds its exception text as an error and the loop continues with the next trace.
                // Because the Add into Test.Traces is the last step, a trace that throws is left
                // out of the returned list. An example is an axis lookup below that yields null
                // and is then dereferenced.
                try
                {
                    foreach (var configurationNotification in traceViewModel.ConfigurationErrors)
                    {
                        // Messages carry the trace model's Id so a caller can tell which trace
                        // produced them, for example "Trace Configuration Error: Tr1 - <title>.
                        // <summary>".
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
                    // An axis belongs to this trace when its Traces collection contains the trace
                    // view model. The IsXAxis flag separates X from Y, and the first match in
                    // Plot.Axes is used.
                    var yAxis = traceViewModel.Channel.Plot.Axes.FirstOrDefault(axis => axis.Traces.Contains(traceViewModel) && !axis.Model.IsXAxis);

                    // UseRange is the inverse of the axis model's IsAuto. Group is reported
                    // one-based, so model group 0 is sent as 1, and ConfigureTest subtracts 1 on
                    // the way in. ProductName is reported only when the current Product is in the
                    // trace's Products list, otherwise null. The distance, step and frequency
                    // values are passed through Units.Convert between the trace's own distance or
                    // frequency unit and Unit.m or Unit.Hz. Tags are copied into a new list, and
                    // TraceLimits starts empty and is filled below.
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
                    // PortNameToNumber yields null for a name it does not map, and Port1?.Name
                    // yields null when there is no port. In either case nothing is added, so Ports
                    // can end with zero, one or two entries. When both are present, Port1 comes
                    // first, which is why validator messages below label it ports[0].
                    if (port0Index != null)
                        trace.Ports.Add((int)port0Index);

                    // Port2's number is appended after Port1's. If Port1 had no number, Port2's
                    // number ends up at index 0 of Ports.
                    int? port1Index = UserStateModel.PortNameToNumber(traceViewModel.Port2?.Name);
                    if (port1Index != null)
                        trace.Ports.Add((int)port1Index);


                    // When hold is off, the result is None whatever HoldFunction holds. When hold
                    // is on, Min maps to Min and every other value maps to Max.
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
                        // Every limit on the trace is listed, disabled ones included, with Enabled
                        // carrying its state and Limit its model converted to the API form.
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
                    // ToUnifyApi splits the internal marker type into an API type and a search
                    // type. XTarget and YThreshold are filled only for NearestToTarget and are
                    // null otherwise. Reference1 is empty when the marker's reference is the
                    // origin. Reference2, YTarget and XOffset are sent as empty or null for every
                    // marker.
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

                    // Validator messages are labelled with the API field name they concern (for
                    // example "Trace: Tr1 - numPoints: ..."), so the caller can map each one back
                    // to the request property.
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

                    // The trace is added only after every step above has completed without
                    // throwing.
                    result.Test.Traces.Add(trace);
                }
                catch (Exception e)
                {
                    // ToString includes the exception type, message and stack trace, not just the
                    // message.
                    result.ErrorMessages.Add(e.ToString());
                }
            }

            // Errors gathered from every trace decide the outcome together, so a single failing
            // trace makes the whole read-back unsuccessful.
            result.Success = result.ErrorMessages.Count == 0;
            return result;
        }

        /// <summary>
        /// Puts a freshly added mode into a known starting state: a fixed name, no tags and one
        /// subplot on its first channel.
        /// </summary>
        private void RecycleTest(ModeViewModel modeViewModel)
        {

            // ConfigureTest clears this name straight after the call and picks its own, so this
            // value is only a placeholder while the mode is set up.
            modeViewModel.Name = "API Test";
            modeViewModel.Model.Tags.Clear();
            modeViewModel.Model.Channels[0].Subplots = 1;
        }

        /// <summary>
        /// Returns a trace to default settings. It disables the limits that are enabled, removes
        /// all markers, then writes fixed defaults for instrument, measurement, frequencies, point
        /// count, duration, tags, trace math, offset, group and hold.
        /// </summary>
        private void RecycleTrace(TraceViewModel traceViewModel)
        {
            //
            // Clear traces limits
            //

            List<LimitViewModel> enabledLimits = new List<LimitViewModel>(traceViewModel.EnabledLimits);
            // The loop walks a copy of EnabledLimits, so it does not depend on that collection
            // staying unchanged while limits are being disabled.
            foreach (var limit in enabledLimits)
            {
                // The limit is looked up again by model Id in the live EnabledLimits collection
                // before it is disabled.
                LimitViewModel enabledLimit = traceViewModel.EnabledLimits.First(l => l.Model.Id == limit.Model.Id);
                if (enabledLimit != null)
                {
                    enabledLimit.IsEnabled = false;
                }
            }

            //
            // Clear traces markers
            //
            if (traceViewModel.Markers?.Count > 0)
            {
                // Markers are removed from the highest index down, so removing one never shifts
                // the index of a marker still waiting to be removed.
                for (int i = traceViewModel.Markers.Count - 1; i >= 0; i--)
                {
                    traceViewModel.Model.RemoveMarker(i);
                }
            }

            //
            // Reset defaults for trace configuration
            //
            traceViewModel.Model.Set(Gardezo.UnifyShared.Enums.InstrumentType.IVA, Gardezo.Platform.MeasurementType.Spectrum, Unit.dB, null, false, null, null, null, null, null, null, null, 43, 43, 0, 100, 0.82);
            // After Model.Set applies the instrument, measurement and numeric defaults, the start
            // and stop frequencies are stored in the trace's own FrequencyUnit. Each is obtained
            // by passing a hertz value through Units.Convert with that unit.
            traceViewModel.StartFrequency = Units.Convert(traceViewModel.FrequencyUnit, 54000, Unit.Hz);
            traceViewModel.StopFrequency = Units.Convert(traceViewModel.FrequencyUnit, 4.1e+06, Unit.Hz);
            // The default sweep uses 201 points and a 30-second duration. UseDuration is switched
            // off below, so the duration only takes effect if a later request enables it.
            traceViewModel.NumPoints = 201;
            traceViewModel.Duration_s = 30;
            // Tags, trace math and offset are cleared on the model, and the group returns to
            // zero-based group 0, which GetTest reports as group 1.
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
            // Success starts false, so each early return below reports failure. A request whose
            // Traces is null passes both checks, and then only the test-level fields are applied.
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
                // An empty list is rejected, but a null list is not.
                result.ErrorMessages.Add("A test must contain at least one measurement.");
                return result;
            }
            // The upper bound is UserStateModel.MaxOpenTraces, the same count the channel is
            // padded to below, so every incoming trace has a slot.
            if (test.Traces != null && test.Traces.Count > UserStateModel.MaxOpenTraces)
            {
                result.ErrorMessages.Add("A test may not contain more than 8 measurements.");
                return result;
            }

            //
            // Identify / Create test
            //
            ModeModel modeModel = null;
            // Both references stay null until the dispatcher work assigns them. The report step
            // after the dispatcher call checks for null before calling GetTest.
            ModeViewModel modeViewModel = null;

            // Cache markers so we can parse them later if needed
            var reference1Markers = new List<(String markerId, String reference, String chartAxis)>();
            // Each tuple holds the prefixed marker Id, the non-empty reference text sent with it
            // and the marker's ChartAxis. They are collected while markers are applied in the loop
            // below.
            var reference2Markers = new List<(String markerId, String reference, String chartAxis)>();

            // Every change to models and view models happens inside this delegate on the
            // main-thread dispatcher. Wait blocks the calling thread until the delegate has
            // finished, so the read-back after it sees the finished configuration.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                //
                // Create
                //

                if (modeViewModel == null)
                {
                    // okay, we can't identify our test, so we have to make a new one

                    modeViewModel = m_userState.AddMode(TriggerMode.Manual);
                    // A new mode is always added here with a manual trigger, because modeViewModel
                    // is still null at this point. The incoming TriggerMode, if any, replaces that
                    // trigger a few lines below.
                    modeModel = modeViewModel.Model;
                    RecycleTest(modeViewModel);
                    // The name is chosen in order: test.Name if given, otherwise a non-empty
                    // test.Id, otherwise "API Test" followed by the current local time. For
                    // example, Name null and Id "T1" gives "T1".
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

                // The user-state title shows the chosen name.
                m_userState.ModeTitle = modeViewModel.Name;
                // Test-level fields are written only when present. Tags, when present, replace the
                // mode's tags entirely rather than being merged.
                if (test.TriggerMode != null) modeViewModel.Model.Trigger = ((TriggerMode)test.TriggerMode).FromUnifyApi();
                if (test.Tags != null) modeViewModel.TagsViewModel.Tags = test.Tags.Select(t => new TagViewModel(new TagModel(t))).ToObservableCollection();
                if (test.Subplots != null) modeViewModel.Subplots = (int)test.Subplots;

                var needToLoopAgain = new List<(TraceViewModel, String)>();

                // Limit version strings are checked only when more than one trace is sent. Any
                // errors found here also stop the sort below.
                if (test.Traces != null && test.Traces.Count > 1)
                {
                    foreach (var trace in test.Traces)
                    {
                        ((List<string>)result.ErrorMessages).AddRange(CheckLimitVersionString(trace.TraceLimits));
                    }
                }


                // The first channel is padded up to MaxOpenTraces traces, so each incoming trace
                // position has a view model to apply to.
                while (modeViewModel.Channels[0].Traces.Count < UserStateModel.MaxOpenTraces)
                {
                    modeViewModel.AddTrace();
                }

                //
                // sort incoming traces in order
                //
                if ((result.ErrorMessages.Count == 0) && (test.Traces?.Count > 0))
                {
                    // Incoming traces are sorted by Id with the default string comparison, so the
                    // order decides which slot each trace lands in. For example, "Tr2","Tr1"
                    // becomes "Tr1","Tr2", and "Tr10" sorts before "Tr2".
                    test.Traces = test.Traces.OrderBy(trace => trace.Id).ToList();
                }

                //
                // set traces above the traces sent
                //
                for (int i = 0; i < modeViewModel.Channels[0].Traces.Count; ++i)
                {
                    // The first pass resets every slot that will not receive an incoming API
                    // trace, before any incoming values are applied.
                    bool isUnassigned = test.Traces == null || i >= test.Traces.Count;
                    // Only entries whose Id starts with "Tr", or that have no Id, are treated as API
                    // traces. Any other Id, or a slot past the end of the incoming list, is reset to
                    // defaults and keeps its position index as its Id.
                    bool isUnassignedApiTrace = isUnassigned || !(test.Traces[i].Id?.StartsWith("Tr") ?? true);
                    // A trace that reports IsValid as false adds an error and its slot is neither
                    // reset nor skipped by this pass. The second pass still applies it when its Id
                    // starts with "Tr".
                    if (!isUnassigned && test.Traces[i].IsValid != null && !((bool)test.Traces[i].IsValid))
                    {
                        result.ErrorMessages.Add("Cannot set value 'null' to non-nullable type 'Gardezo.UnifyApi.Trace.InstrumentType'");
                    }
                    else
                        if (isUnassignedApiTrace)
                    {
                        // A new trace model is added to the mode, its view model is found by model
                        // reference in the first channel, and RecycleTrace brings it to defaults.
                        var traceModel = modeModel.AddTrace();
                        var channel = modeViewModel.Channels[0];
                        var traceViewModel = channel.Traces.FirstOrDefault(t => t.Model == traceModel);

                        RecycleTrace(traceViewModel);
                        // The reset slot takes its position index as its view-model Id and the
                        // model's Id as its name. For example, slot 5 becomes Id "5".
                        traceViewModel.Id = i.ToString();
                        traceViewModel.Name = traceModel.Id;
                    }
                }

                // outIter walks test.Traces in step with the channel's traces, so incoming trace n
                // is applied to slot n. It is recomputed with the same test as the first pass,
                // which makes this pass skip the slots that were just reset.
                int outIter = 0;
                foreach (var traceViewModel in modeViewModel.Channels[0].Traces)
                {
                    bool isUnassigned = test.Traces == null || outIter >= test.Traces.Count;
                    // Skipped slots still advance outIter, so the position pairing between
                    // incoming traces and slots is kept.
                    bool isUnassignedApiTrace = isUnassigned || !(test.Traces[outIter].Id?.StartsWith("Tr") ?? true);

                    if (isUnassignedApiTrace)
                    {
                        ++outIter;
                        continue;
                    }

                    //
                    // Trace Properties
                    //

                    var wasApiProduct = FSettings.IsApiProduct;
                    // When the request names a product different from the current one, that
                    // product is added to the trace's Products list. If FSettings.IsApiProduct was
                    // already set, the current product is removed first. The flag lives on
                    // FSettings, so it carries over to later traces and later calls.
                    var apiProduct = test.Traces[outIter].ProductName;
                    if ((apiProduct != null) && (apiProduct != traceViewModel.Product))
                    {
                        if (wasApiProduct)
                            traceViewModel.Products.Remove(traceViewModel.Product);
                        // The flag is set after the removal check, so the first API product does
                        // not remove the product the trace already had.
                        FSettings.IsApiProduct = true;
                        traceViewModel.Products.Add(apiProduct);
                    }

                    // From here on, each trace field is copied only when the request sets it. An
                    // absent field keeps the value left by RecycleTrace or by the trace's existing
                    // configuration.
                    if (test.Traces[outIter].Id != null) traceViewModel.Id = test.Traces[outIter].Id;
                    if (test.Traces[outIter].Port1Index != null) traceViewModel.Port1Index = (int)test.Traces[outIter].Port1Index;
                    if (test.Traces[outIter].Port2Index != null) traceViewModel.Port2Index = (int)test.Traces[outIter].Port2Index;
                    // The instrument type is mapped by enum member name: the API value's name is
                    // parsed as the shared enum. When no member has the same name, the current
                    // instrument type is kept, without an error.
                    if (test.Traces[outIter].InstrumentType != null) traceViewModel.InstrumentType = Enum.TryParse<Gardezo.UnifyShared.Enums.InstrumentType>(((Gardezo.UnifyApi.InstrumentType)test.Traces[outIter].InstrumentType).ToString(), out var instrumentType) ? instrumentType : traceViewModel.InstrumentType;
                    if (test.Traces[outIter].InstrumentModel != null) traceViewModel.InstrumentModel = test.Traces[outIter].InstrumentModel;
                    if (test.Traces[outIter].MeasurementType != null) traceViewModel.Type = ((Gardezo.UnifyApi.MeasurementType)test.Traces[outIter].MeasurementType).FromUnifyApi();
                    if (test.Traces[outIter].Color != null) traceViewModel.Color = test.Traces[outIter].Color.PlatformFromUnifyApi();
                    // Incoming tags are placed before the trace's existing tags, and the two are
                    // concatenated without removing duplicates.
                    if (test.Traces[outIter].Tags != null) traceViewModel.Tags = traceViewModel.Tags == null ? test.Traces[outIter].Tags.ToObservableCollection() : test.Traces[outIter].Tags.Concat(traceViewModel.Tags).ToObservableCollection();
                    // The API group is one-based and the model group zero-based, so a request with
                    // Group 3 stores 2.
                    if (test.Traces[outIter].Group != null) traceViewModel.Model.Group = (Int32)(test.Traces[outIter].Group - 1);

                    //
                    // Limits
                    //

                    foreach (var limitModel in traceViewModel.Limits)
                    {
                        // Every limit on the trace is disabled first, so only the limits named in
                        // this request end up enabled.
                        limitModel.IsEnabled = false;
                    }

                    // hasLimitIds becomes true only when an incoming Id matched one of the mode's
                    // limits. It decides which of the two enabling strategies below runs.
                    bool hasLimitIds = false;

                    // foundNext is the search position for the type-matching pass. Each search
                    // resumes from the previous match, so two incoming limits of the same type go
                    // to two different limits.
                    int foundNext = 0;
                    bool hasLimitVersions = false;
                    if ((test.Traces[outIter].TraceLimits != null) && (traceViewModel.Limits != null))
                    {
                        // ToList works on a new list, so removing handled entries does not change
                        // the request's own TraceLimits.
                        var limitsList = test.Traces[outIter].TraceLimits.ToList();

                        for (int i3 = 0; i3 < limitsList.Count; ++i3)
                        {
                            var traceLimit = limitsList[i3];
                            if (traceLimit == null) continue;
                            if (string.IsNullOrEmpty(traceLimit.Limit?.Id)) continue;
                            try
                            {
                                // For a mode limit with the same Id, the trace's matching limit
                                // view model becomes SelectedLimit and takes the requested Enabled
                                // value.
                                modeModel.Limits.IfFirst(l => l.Id == traceLimit.Limit.Id, limitModel =>
                                {
                                    traceViewModel.SelectedLimit = traceViewModel.Limits.First(l => l.Model == limitModel);
                                    // Casting a null Enabled throws InvalidOperationException,
                                    // which the catch below turns into an error message for this
                                    // entry.
                                    traceViewModel.SelectedLimit.IsEnabled = (bool)traceLimit.Enabled;

                                    hasLimitIds = true;
                                });

                                // This flag and the version added below do not depend on whether
                                // any mode limit matched the Id.
                                hasLimitVersions = true;

                                var limit = limitsList[i3];

                                // The entry's LimitVersion is queued on the trace. When Id
                                // matching succeeded, every queued version is selected after the
                                // loop.
                                traceViewModel.LimitVersions.Add(new LimitVersionViewModel(limit.LimitVersion));
                            }
                            catch (Exception e)
                            {
                                result.ErrorMessages.Add(e.ToString());
                            }
                            // Every entry that reaches this point is removed, including ones whose
                            // lookup threw. Entries skipped above for being null or having an
                            // empty or missing Limit.Id stay in limitsList for the type-matching
                            // pass below.
                            // The decrement keeps i3 on the element that shifted into the removed
                            // slot.
                            limitsList.RemoveAt(i3);
                            --i3;
                        }

                        // Once any Id matched, every queued limit version is selected and the
                        // type-matching pass does not run, even for entries left in limitsList.
                        if (hasLimitIds)
                        {
                            foreach (var limitVersion in traceViewModel.LimitVersions)
                            {
                                traceViewModel.SelectLimitVersion(limitVersion, true);
                            }
                        }
                        else if (limitsList.Count > 0)
                        {
                            // Entries without a usable Id are matched by type instead: each one
                            // takes the next disabled limit whose non-specialized type equals the
                            // entry's Limit.Type.
                            foreach (var traceLimit in limitsList)
                            {
                                if (traceLimit == null) continue;

                                if (traceLimit.Limit != null)
                                {
                                    // The search begins at foundNext and its result becomes the
                                    // next starting point.
                                    foundNext = traceViewModel.Limits.FoundNextMatchingLimit(foundNext, (m, t) => m.IsEnabled == false && (t != null) && PointLimitViewModel.NonSpecializedLimitType(m) == ((LimitType)traceLimit.Limit.Type));

                                    // An index at or past Limits.Count means no disabled limit of
                                    // that type remains, and the entry is passed over without an
                                    // error.
                                    if (foundNext < traceViewModel.Limits.Count)
                                    {
                                        var limitViewModel = traceViewModel.Limits[foundNext];

                                        if (limitViewModel != null)
                                        {
                                            if (traceLimit == null)
                                                limitViewModel.IsEnabled = false;
                                            else
                                            {
                                                traceViewModel.SelectedLimit = limitViewModel;
                                                traceViewModel.SelectedLimit.IsEnabled = (bool)traceLimit.Enabled;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // An entry with no Limit object cannot be matched by type, so
                                    // it is reported as an error.
                                    result.ErrorMessages.Add("Unable to find matching limit.\n");
                                }
                            }

                            // After type matching, each limit on the trace is made the
                            // SelectedLimit in turn and moved to its model's LatestVersion.
                            // SelectedLimit ends on the trace's last limit.
                            foreach (var limitViewModel in traceViewModel.Limits)
                            {
                                traceViewModel.SelectedLimit = limitViewModel;
                                traceViewModel.SelectLimitVersion(limitViewModel.Model.LatestVersion, true);
                            }
                        }
                    }

                    //
                    // Markers
                    //

                    var myMarkers = traceViewModel.GetMarkers();
                    // The trace is brought to exactly four markers by deleting the last one while
                    // there are more than four and adding while there are fewer. The loops re-read
                    // Count each time, so they end only if the collection returned by GetMarkers
                    // reflects each deletion and addition.
                    if (myMarkers != null)
                    {
                        // remove everything above 4
                        while (myMarkers.Count > 4 )
                        {
                            traceViewModel.DeleteMarker(myMarkers.Last());
                        }

                        // add 0 to 4 markers
                        while (myMarkers.Count < 4 )
                        {
                            traceViewModel.AddMarker();

                        }

                    }

                    // Incoming markers are applied one by one; null entries are skipped.
                    if (test.Traces[outIter].Markers != null)
                    {
                        foreach (var marker in test.Traces[outIter].Markers)
                        {
                            if (marker == null) continue;

                            // A marker whose Id is still empty is preferred. Only when none is
                            // left is the marker whose Id equals "Mkr_" plus the incoming Id
                            // reused. For example, incoming Id "1" looks for "Mkr_1". While any
                            // empty-Id marker remains, a repeated Id claims that marker instead of
                            // the one already named for it.
                            var markerModel = traceViewModel.Model.Markers.FirstOrDefault(marker => marker.Id == "");
                            if ( (markerModel == null) )
                            {
                                foreach (var ourMarker in traceViewModel.Model.Markers )
                                {
                                    if (ourMarker.Id == $"Mkr_{marker.Id}")
                                    {
                                        markerModel = ourMarker;
                                        break;
                                    }
                                }
                            }
                            // With no empty marker and no Id match, the incoming marker is dropped
                            // without an error.
                            if ( (markerModel == null) )
                                continue;

                            // The model Id is stored with the "Mkr_" prefix, which is the form the
                            // lookup above searches for on later calls.
                            if (marker.Id != null) markerModel.Id = $"Mkr_{marker.Id}";
                            if (marker.IsVisible != null) markerModel.IsVisible = (bool)marker.IsVisible;
                            // The API type and search type are combined back into one internal
                            // marker type, the reverse of the split done in GetTest.
                            if (marker.Type != null) markerModel.Type = ((Gardezo.UnifyApi.MarkerType)marker.Type).FromUnifyApi(marker.SearchType);
                            if (marker.YThreshold != null) markerModel.YValue = (System.Double)marker.YThreshold;
                            if (marker.XTarget != null) { markerModel.XValue = (double)marker.XTarget; }

                            // The index in Model.Markers is used to pick the view model in
                            // Markers. This relies on the two collections being in the same order.
                            int markerModelIndex = traceViewModel.Model.Markers.IndexOf(markerModel);
                            var currentMarker = traceViewModel.Markers[markerModelIndex];

                            var marker2d = marker as Gardezo.UnifyApi.Marker2D;
                            if (marker2d != null)
                            {
                                // Scope is inverted into IsGlobal: Scope true clears IsGlobal, and
                                // Scope false sets it.
                                if (marker2d.Scope != null) { currentMarker.IsGlobal = ((bool)marker2d.Scope) ? false : true; }
                            }

                            var reference1 = marker.Reference1;
                            var reference2 = marker.Reference2;

                            // References are only recorded here, keyed by the prefixed model Id
                            // together with the marker's ChartAxis; they are not resolved at this
                            // point.
                            if (!string.IsNullOrEmpty(reference1))
                            {
                                reference1Markers.Add((markerModel.Id, reference1, marker.ChartAxis));
                            }

                            if (!string.IsNullOrEmpty(reference2))
                            {
                                reference2Markers.Add((markerModel.Id, reference2, marker.ChartAxis));
                            }

                            // If the marker's Parse result is non-null, it sets the view model's
                            // type. The X and Y targets are then written to the view model as well
                            // as to the model.
                            var parsedMarkerType = marker.Parse();
                            if (parsedMarkerType != null) { currentMarker.Type = parsedMarkerType.FromUnifyApi(); }
                            if (marker.XTarget != null) { currentMarker.XValue = (double)marker.XTarget; }
                            if (marker.YTarget != null) { currentMarker.YValue = (double)marker.YTarget; }
                        }
                    }

                    //
                    // Axis
                    //

                    var xAxis = traceViewModel.Channel.Plot.Axes.FirstOrDefault(axis => axis.Traces.Contains(traceViewModel) && axis.Model.IsXAxis);
                    // Axes are found the same way GetTest finds them: by trace membership and the
                    // IsXAxis flag.
                    var yAxis = traceViewModel.Channel.Plot.Axes.FirstOrDefault(axis => axis.Traces.Contains(traceViewModel) && !axis.Model.IsXAxis);

                    if (test.Traces[outIter].XAxis != null)
                    {
                        // The unit is replaced only when one is given. UseRange true turns IsAuto
                        // off, so the axis keeps the range set below.
                        xAxis.Model.Unit = test.Traces[outIter].XAxis.Unit == null ? xAxis.Model.Unit : ((Gardezo.UnifyApi.Unit)test.Traces[outIter].XAxis.Unit).FromUnifyApi();
                        if (test.Traces[outIter].XAxis.UseRange != null) xAxis.Model.IsAuto = !(bool)test.Traces[outIter].XAxis.UseRange;

                        // Lock is checked before the request's Locked value is applied at the end
                        // of this block. A request that unlocks an axis and sends a range in the
                        // same call therefore has its range skipped, with a warning.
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
                                    // The bounds checked are the axis's present Minimum and
                                    // Maximum, converted from the axis unit with Units.Convert.
                                    // They are compared with the trace's minimum and maximum sweep
                                    // frequency.
                                    var xRange_kHz = new Gardezo.UnifyApi.Range
                                    {
                                        Start = Units.Convert(xAxis.Model.Unit, (double)xAxis.Minimum, Unit.Hz),
                                        End = Units.Convert(xAxis.Model.Unit, (double)xAxis.Maximum, Unit.Hz)
                                    };

                                    // When either bound falls outside the sweep range, the
                                    // requested range is not applied and only a warning is added,
                                    // so Success is not affected.
                                    if ((xRange_kHz.Start < test.Traces[outIter].MinFrequency_kHz()) || (xRange_kHz.End > test.Traces[outIter].MaxFrequency_kHz()))
                                    {
                                        result.WarningMessages.Add("X axis range bounds are outside of sweep frequency range, not using X range");
                                    }
                                    else
                                    {
                                        // The requested Start and End become the axis bounds. The
                                        // view limits below are moved only when the component's
                                        // own limits lie inside the new bounds.
                                        xAxis.Minimum = (double)test.Traces[outIter].XAxis.Range.Start;
                                        xAxis.Maximum = (double)test.Traces[outIter].XAxis.Range.End;

                                        // Only set the view max and min if they are within the settable range
                                        if ((xAxis.AxisComponent.Maximum <= xAxis.Maximum) && (xAxis.AxisComponent.Maximum >= xAxis.Minimum))
                                            xAxis.AxisComponent.ViewMaximum = xAxis.Maximum;
                                        if ((xAxis.AxisComponent.Minimum <= xAxis.Maximum) && (xAxis.AxisComponent.Minimum >= xAxis.Minimum))
                                            xAxis.AxisComponent.ViewMinimum = xAxis.Minimum;
                                    }
                                }
                                else
                                {
                                    result.WarningMessages.Add("X axis range missing start or end, not using X range");
                                }
                            }
                        }
                        // The lock state is applied after the range handling, so it affects later
                        // calls rather than this one.
                        if (test.Traces[outIter].XAxis.Locked != null) xAxis.IsLocked = (bool)test.Traces[outIter].XAxis.Locked;
                    }

                    // The Y axis follows the same steps as the X axis, including the same check
                    // against sweep frequency bounds, with warnings that call it the height range.
                    if (test.Traces[outIter].YAxis != null)
                    {
                        yAxis.Model.Unit = test.Traces[outIter].YAxis.Unit == null ? yAxis.Model.Unit : ((Gardezo.UnifyApi.Unit)test.Traces[outIter].YAxis.Unit).FromUnifyApi();
                        if (test.Traces[outIter].YAxis.UseRange != null) yAxis.Model.IsAuto = !(bool)test.Traces[outIter].YAxis.UseRange;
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
                                    // As for X, the values checked are the axis's present Y bounds
                                    // after Units.Convert, not the requested Start and End.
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

                                        // Only set the view max and min if they are within the settable range
                                        if ((yAxis.AxisComponent.Maximum <= yAxis.Maximum) && (yAxis.AxisComponent.Maximum >= yAxis.Minimum))
                                            yAxis.AxisComponent.ViewMaximum = yAxis.Maximum;
                                        if ((yAxis.AxisComponent.Minimum <= yAxis.Maximum) && (yAxis.AxisComponent.Minimum >= yAxis.Minimum))
                                            yAxis.AxisComponent.ViewMinimum = yAxis.Minimum;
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
                    // The remaining scalar fields are cast from their nullable forms only when
                    // present. The cast types match the trace's property types, for example
                    // Duration_s becomes Int32.
                    if (test.Traces[outIter].Duration_s != null) traceViewModel.Duration_s = (System.Int32)test.Traces[outIter].Duration_s;
                    if (test.Traces[outIter].UseDuration != null) traceViewModel.UseDuration = (System.Boolean)test.Traces[outIter].UseDuration;
                    if (test.Traces[outIter].Tx1PowerSetpoint_dBm != null) traceViewModel.PowerSetpoint1_dBm = (System.Double)test.Traces[outIter].Tx1PowerSetpoint_dBm;
                    if (test.Traces[outIter].Tx2PowerSetpoint_dBm != null) traceViewModel.PowerSetpoint2_dBm = (System.Double)test.Traces[outIter].Tx2PowerSetpoint_dBm;
                    if (test.Traces[outIter].TimeMode != null) traceViewModel.TimeMode = (System.Boolean)test.Traces[outIter].TimeMode;
                    if (test.Traces[outIter].Offset_dB != null) traceViewModel.Offset_dB = (System.Double)test.Traces[outIter].Offset_dB;
                    if (test.Traces[outIter].RxBandName != null) traceViewModel.RxBand = test.Traces[outIter].RxBandName;
                    if (test.Traces[outIter].RxFrequencyStep_kHz != null) traceViewModel.RxSweepStep = (System.Double)test.Traces[outIter].RxFrequencyStep_kHz;
                    // Each range is applied as a Start and End pair through its own setter. A
                    // range object with a null Start or End throws InvalidOperationException on
                    // the cast, and nothing in this loop catches it.
                    if (test.Traces[outIter].RxFrequencyRange_kHz != null) traceViewModel.SetRxFrequencyRange((System.Double)test.Traces[outIter].RxFrequencyRange_kHz.Start, (System.Double)test.Traces[outIter].RxFrequencyRange_kHz.End);
                    if (test.Traces[outIter].FrequencyRange_kHz != null) traceViewModel.SetFrequencyRange((System.Double)test.Traces[outIter].FrequencyRange_kHz.Start, (System.Double)test.Traces[outIter].FrequencyRange_kHz.End);
                    if (test.Traces[outIter].Tx1FrequencyRange_kHz != null) traceViewModel.SetTx1FrequencyRange((System.Double)test.Traces[outIter].Tx1FrequencyRange_kHz.Start, (System.Double)test.Traces[outIter].Tx1FrequencyRange_kHz.End);
                    if (test.Traces[outIter].Tx2FrequencyRange_kHz != null) traceViewModel.SetTx2FrequencyRange((System.Double)test.Traces[outIter].Tx2FrequencyRange_kHz.Start, (System.Double)test.Traces[outIter].Tx2FrequencyRange_kHz.End);
                    if (test.Traces[outIter].VelocityFactor != null) traceViewModel.DTFVelocityFactor = (System.Double)test.Traces[outIter].VelocityFactor;
                    // NumPoints is set after the frequency ranges. Its validator, read below,
                    // reports against the value finally stored.
                    if (test.Traces[outIter].NumPoints != null) traceViewModel.NumPoints = (Int32)test.Traces[outIter].NumPoints;

                    // Trace math is touched only when the requested expression differs from the
                    // current Description.
                    if (test.Traces[outIter].TraceMath != null)
                    {
                        if (traceViewModel.TraceMath.Description != test.Traces[outIter].TraceMath)
                        {
                            // SetBindable returning false means the expression was rejected. If it
                            // was accepted but the stored Description still differs from the
                            // request, a second kind of error reports that.
                            if (!traceViewModel.TraceMath.SetBindable(test.Traces[outIter].TraceMath))
                            {
                                result.ErrorMessages.Add("Expression was not parsed.");
                            }
                            else
                                if (traceViewModel.TraceMath.Description != test.Traces[outIter].TraceMath)
                            {
                                result.ErrorMessages.Add("Check the expression for errors.");
                            }
                        }
                    }

                    // None turns hold off, Min selects Min, and every other value turns hold on
                    // with Max.
                    if ((test.Traces[outIter].HoldFunction != null))
                    {
                        traceViewModel.HoldEnabled = (HoldFunction)test.Traces[outIter].HoldFunction != HoldFunction.None;
                        if (traceViewModel.HoldEnabled)
                        {
                            traceViewModel.HoldFunction = (HoldFunction)test.Traces[outIter].HoldFunction == HoldFunction.Min ? TraceHoldFunction.Min : TraceHoldFunction.Max;
                        }
                    }

                    // Enabled true calls Enable and false calls Disable. When Enabled is absent,
                    // the trace keeps its current state.
                    if (test.Traces[outIter].Enabled != null)
                    {
                        if ((bool)test.Traces[outIter].Enabled == true)
                        {
                            traceViewModel.Enable();
                        }
                        else
                        {
                            traceViewModel.Disable();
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
                    // The four transmit-frequency validators report OriginalErrorMessages here,
                    // while every other validator reports ErrorMessages. GetTest later appends its
                    // own validator messages, so a message reported here can appear a second time
                    // in the result.
                    foreach (var message in traceViewModel.TxStartFrequency1Validator.OriginalErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - txStartFrequency1_kHz: {message}");
                    foreach (var message in traceViewModel.TxStopFrequency1Validator.OriginalErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - txStopFrequency1_kHz: {message}");
                    foreach (var message in traceViewModel.TxStartFrequency2Validator.OriginalErrorMessages)
                        result.ErrorMessages.Add($"Trace: {traceViewModel.Model.Id} - txStartFrequency2_kHz: {message}");
                    foreach (var message in traceViewModel.TxStopFrequency2Validator.OriginalErrorMessages)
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


                    // outIter moves forward once per slot on this path, matching the increment on
                    // the skip path above.
                    ++outIter;
                }
            }).Wait();

            //
            // Report the resulting test configuration
            //
            if (modeViewModel != null)
            {
                // GetTest runs after the dispatcher work has finished. Its Test becomes the
                // returned Test, and its messages are appended after the ones collected during
                // configuration.
                var testResult = GetTest(modeViewModel);
                result.Test = testResult.Test;
                ((List<string>)result.ErrorMessages).AddRange(testResult.ErrorMessages);
                ((List<string>)result.WarningMessages).AddRange(testResult.WarningMessages);
            }

            // Success is recomputed over the combined error list; warnings never affect it.
            result.Success = result.ErrorMessages.Count == 0;

            //
            // Select (active) test
            //
            try
            {
                // The test is selected whenever an Id was sent, even when configuration reported
                // errors. A failure is only written to the console and does not change the
                // returned result.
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

        /// <summary>
        /// Removes the mode whose model Id equals testId, on the main-thread dispatcher. First
        /// throws InvalidOperationException when no mode has that Id.
        /// </summary>
        public override void RemoveTest(string connectionId, string testId)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                // Each entry of Modes pairs a mode model with its view model, and the model is
                // what RemoveMode takes.
                var tuple = m_userState.Modes.First(m => m.Item1.Id == testId);
                ModeModel modeModel = tuple.Item1;
                ModeViewModel modeViewModel = tuple.Item2;
                if (modeModel != null)
                {
                    m_userState.RemoveMode(modeModel);
                }
            }).Wait();
        }

        /// <summary>
        /// Lists state names with the ".ivs" suffix removed. Split drops empty pieces and the first
        /// remaining piece is returned, so "Lab.ivs" gives "Lab". A name that is exactly ".ivs"
        /// leaves no pieces, and the indexer throws IndexOutOfRangeException.
        /// </summary>
        public override IList<string> GetStates(string connectionId)
        {
            var stateManagerViewModel = new StateManagerViewModel();
            stateManagerViewModel.RefreshStateFileList();
            return stateManagerViewModel.States
                .Select(s => s.Name.Split(new[] { ".ivs" }, StringSplitOptions.RemoveEmptyEntries)[0])
                .ToList();
        }

        /// <summary>
        /// Switches to a saved state by name. The suffix is added when missing, so "Lab" is looked
        /// up as "Lab.ivs". The suffix test is case-sensitive, so "Lab.IVS" becomes "Lab.IVS.ivs".
        /// </summary>
        public override void LoadState(string connectionId, string name)
        {
            var stateManagerViewModel = new StateManagerViewModel();
            stateManagerViewModel.RefreshStateFileList();

            // make sure the name ends with the correct suffix
            if (!name.EndsWith(".ivs"))
                name += ".ivs";

            // An unknown name does nothing and raises no error.
            var possibleState = stateManagerViewModel.States.FirstOrDefault(s => s.Name == name);
            if (possibleState != null)
            {
                // The database path is changed on the main-thread dispatcher, and the call waits
                // for it to finish.
                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    m_configurationManager.ChangeUserStateDatabasePath(name);
                }).Wait();
            }
        }

        /// <summary>
        /// Creates a blank state and switches to it, returning the name actually used. The lambda
        /// assigns the captured name parameter, so a generated default name is what gets returned.
        /// </summary>
        public override string NewState(string connectionId, string name)
        {
            //
            // Create a new state
            //
            var viewModel = new StateManagerViewModel();
            // stateFileName is filled inside the dispatcher delegate. It stays null if
            // AddStateFromOptions yields no file, and in that case the active state is not
            // changed.
            string stateFileName = null;
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    // The default name is "Api_" followed by the year, abbreviated month name,
                    // day, 12-hour hour, minutes, seconds and the first character of the AM/PM
                    // designator.
                    name = $"Api_{DateTime.Now.ToString("yyyyMMMdd_hhmmsst")}";
                }

                // A title that fails validation throws from inside the dispatcher delegate, before
                // any state is created.
                string error = viewModel.ValidateStateTitle(name);
                if (error != null)
                    throw new Exception("Error validating state file name.\n" + error);

                viewModel.StateTitle = name;
                viewModel.SelectedOption = viewModel.QuickstartOptions.FirstOrDefault(q => q.Type == StateManagerViewModel.StateTemplateType.Blank);
                // The Blank quickstart template is selected before the state is created. If no
                // option of that type exists, SelectedOption is null.
                stateFileName = viewModel.AddStateFromOptions();

                if (stateFileName != null)
                    m_configurationManager.ChangeUserStateDatabasePath(stateFileName);
            }).Wait();

            // name holds either the caller's value or the generated one.
            return name;
        }

        /// <summary>
        /// Deletes a saved state file by name, adding the ".ivs" suffix when missing. An unknown
        /// name is ignored.
        /// </summary>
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
                // Before the active state is deleted, the application switches to the first other
                // state. If there is no other state, the method throws and nothing is deleted.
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
                    // The file is deleted only after any switch has completed, so the active
                    // database is never the file being removed.
                    File.Delete(stateFileInfo.FullName);
                }).Wait();
            }
        }

        /// <summary>
        /// Only the new title is validated; the old name is passed through as given.
        /// </summary>
        public override void RenameState(string connectionId, string oldName, string newName)
        {

            var viewModel = new StateManagerViewModel();
            string error = viewModel.ValidateStateTitle(newName);
            if (error != null)
                throw new Exception("Error validating state file name.\n" + error);

            // A false result from the rename is turned into an exception, so callers get no return
            // value to check.
            if (!m_configurationManager.RenameUserStateDatabasePath(oldName, newName))
                throw new Exception("Error renaming state file.");
        }

        /// <summary>
        /// Applies a partial settings update: every field that is present is copied into AppState,
        /// and absent fields are left as they were. If validation reports any error, nothing is
        /// applied. The response always carries the settings as read back by GetSettings.
        /// </summary>
        public override SettingsConfigurationResult SetSettings(string connectionId, Gardezo.UnifyApi.Settings settings)
        {
            var errors = new List<string>();

            // ValidateSettings adds its messages to errors, and that list alone decides whether
            // anything is applied.
            ValidateSettings(settings, errors);

            if (errors.Count == 0)
            {
                // A missing ReportSettings is replaced by an empty one, so the checks below need
                // no separate null test. This writes into the caller's settings object.
                if (settings.ReportSettings == null)
                    settings.ReportSettings = new ReportSettings();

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

            // GetSettings is called with a null connection Id; in the code shown, GetSettings does
            // not read that parameter.
            return new SettingsConfigurationResult
            {
                Settings = GetSettings(null),
                ErrorMessages = errors,
                Success = errors.Count == 0
            };
        }

        /// <summary>
        /// Builds the settings response directly from AppState, converting each enum to its API
        /// form.
        /// </summary>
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

        /// <summary>
        /// Returns the report logo as a blob stream with a content type taken from the file
        /// extension. When no logo is stored, it returns an empty stream with no headers.
        /// </summary>
        public override IStreamSource<Byte[]> GetReportLogo(string connectionId)
        {
            if (m_configurationManager.AppState.Logo != null)
            {
                // The stored logo is a Base64File-encoded string, which is decoded into the file
                // bytes and extension before streaming.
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
