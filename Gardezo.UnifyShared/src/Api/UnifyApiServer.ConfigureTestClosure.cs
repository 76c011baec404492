/*
 * Applies an API test request to the app's test state. It selects or builds a test, reconciles the
 * request's traces with the traces on that test's first channel, and copies each requested setting
 * onto the matching trace view model. Data flows from the request object in `test` into model and
 * view-model objects reached through `server.m_userState`. Generated ids are written back into the
 * request so that later steps, and the caller, can find the objects the request names. Problems
 * are collected in `result` rather than thrown. Marker references are gathered during the trace
 * loop and resolved only after every trace has been processed, and limits are delegated to
 * `server.ConfigureLimit`, which is called first to create a limit and then to modify it.
 */
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using Gardezo.Platform.Formatting;
using Gardezo.Platform.Units;
using Gardezo.UnifyApi;
using Gardezo.UnifyApi.Models;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DataSet = Gardezo.UnifyApi.Models.DataSet;
using Failsafe =
    System.Collections.Generic.KeyValuePair<System.TimeSpan, System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>>>;
using Marker = Gardezo.UnifyApi.Marker;
using MarkerType = Gardezo.UnifyApi.MarkerType;
using MeasurementType = Gardezo.Platform.MeasurementType;
using Unit = Gardezo.Platform.Units.Unit;

namespace Gardezo.UnifyShared.Api;

public partial class UnifyApiServer : Server
{
    private sealed partial class ConfigureTestClosure
    {
        /// <summary>
        /// Applies the request in `test` to a test in one of three modes: New builds a fresh test,
        /// Recycle reuses an existing test and its traces, and Modify edits an existing test in
        /// place. Problems go into result.ErrorMessages and result.WarningMessages instead of being
        /// thrown. Structural problems, such as bad ids or a missing instrument or measurement
        /// type, return at once. Value problems are recorded, and processing goes on with the next
        /// setting.
        /// </summary>
        internal void ConfigureTest()
        {
            // Everything below runs inside one try block. An exception from any setter, lookup or
            // conversion ends the whole method, and settings applied before it stay applied, since
            // the catch rolls nothing back.
            try
            {
                // These locals are shared across the branches. channel is assigned only after a
                // test has been chosen, while channelModel and newTraceModel are used only by the
                // New branch.
                ChannelViewModel channel;
                ChannelModel channelModel;
                TraceModel newTraceModel;
                if (configurationMode == ConfigurationMode.New)
                {
                    // New generates its own test id, so an id supplied by the caller is rejected
                    // before anything is built.
                    if (!string.IsNullOrEmpty(test.Id))
                    {
                        result.ErrorMessages.Add("Test Id must be null when creating a new test.");
                        return;
                    }

                    // A null trace list is refused only in New, because this branch builds every
                    // trace from the request. The other modes accept null and skip both trace
                    // reconciliation and the settings loop.
                    if (test.Traces == null)
                    {
                        result.ErrorMessages.Add("A test must contain at least one trace.");
                        return;
                    }

                    // The default name is used when the mode model is constructed below, and it is
                    // also written to the view model later, because test.Name is no longer empty.
                    if (string.IsNullOrEmpty(test.Name))
                    {
                        test.Name = "API Test";
                    }

                    // The generated id is written back into the request so callers receive it and
                    // later lookups by test.Id match.
                    modeModel = new(server.m_configurationManager.AppState, server.m_userState, test.Name);
                    test.Id = modeModel.Id;
                    // The New branch creates a single channel and attaches every requested trace
                    // to it. This fits the later code, which configures only Channels[0].
                    channelModel = new ChannelModel(modeModel);
                    foreach (var trace in test.Traces)
                    {
                        // The check is made per trace, so traces handled earlier in this loop are
                        // already on channelModel when a later trace fails and the method returns.
                        if (!string.IsNullOrEmpty(trace.Id))
                        {
                            result.ErrorMessages.Add("Trace Id should be null when creating a new test.");
                            return;
                        }

                        // A trace being created must name both its instrument type and its
                        // measurement type. The same pair of checks guards trace creation in the
                        // Recycle and Modify branches below.
                        if (trace.InstrumentType == null)
                        {
                            result.ErrorMessages.Add("Unable to create a new trace without specifying an instrument type.");
                            return;
                        }

                        if (trace.MeasurementType == null)
                        {
                            result.ErrorMessages.Add("Unable to create a new trace without specifying a measurement type.");
                            return;
                        }

                        // Every new trace starts on the ports named "Port 1" and "Port 2". The
                        // request's own Ports, if it gives any, are applied later in the settings
                        // loop.
                        newTraceModel = new TraceModel(channelModel,
                            server.m_userState.GetPort("Port 1", true),
                            server.m_userState.GetPort("Port 2", true));
                        // The new trace id is written back into the request so the settings loop
                        // below can find this trace's view model.
                        trace.Id = newTraceModel.Id;
                        // The settings loop later looks this trace up by id among the view models
                        // of Channels[0].
                        channelModel.AddTrace(newTraceModel);
                    }

                    // The channel is complete before AddMode is called. AddMode returns the view
                    // model that every later step uses, so in New mode modeViewModel comes only
                    // from this call.
                    modeModel.AddChannel(channelModel);
                    modeViewModel = server.m_userState.AddMode(modeModel);
                }
                else if (configurationMode == ConfigurationMode.Recycle)
                {
                    // Recycle picks an existing test and resets it with server.RecycleTest before
                    // any request setting is applied, so the request's values are written onto the
                    // recycled state.
                    if (string.IsNullOrEmpty(test.Id))
                    {
                        // With no id given, a test to recycle is picked only when exactly one test
                        // exists.
                        if (server.m_userState.ModeIds.Count > 1)
                        {
                            result.ErrorMessages.Add("Test Id required when recycling a test and multiple tests are available.");
                            return;
                        }

                        // With exactly one test, that test is taken from m_userState.Modes, which
                        // yields (model, view model) pairs.
                        if (server.m_userState.ModeIds.Count == 1)
                        {
                            (modeModel, modeViewModel) = server.m_userState.Modes.First();
                            server.RecycleTest(modeViewModel);
                        }
                        else
                        {
                            // This error does not return on its own. Execution continues to the
                            // modeModel check below.
                            result.ErrorMessages.Add("No test exists to recycle.");
                        }
                    }
                    else
                    {
                        // An explicit id must appear in m_userState.ModeIds. The matching pair is
                        // then found by comparing the id with each model's Id.
                        if (!server.m_userState.ModeIds.Contains(test.Id))
                        {
                            result.ErrorMessages.Add($"Invalid Test Id ({test.Id}).");
                            return;
                        }

                        (modeModel, modeViewModel) = server.m_userState.Modes.First(x => x.Item1.Id == test.Id);
                        // As in the no-id case, the test is recycled before any of the request's
                        // settings are applied.
                        server.RecycleTest(modeViewModel);
                    }
                }
                else if (configurationMode == ConfigurationMode.Modify)
                {
                    // Modify selects a test the same way as Recycle but never calls RecycleTest,
                    // so any setting the request leaves out keeps its current value.
                    if (string.IsNullOrEmpty(test.Id))
                    {
                        // With no id given, a test to modify is picked only when exactly one test
                        // exists.
                        if (server.m_userState.ModeIds.Count > 1)
                        {
                            result.ErrorMessages.Add("Test Id required when modifying a test and multiple tests are available.");
                            return;
                        }

                        if (server.m_userState.ModeIds.Count == 1)
                        {
                            (modeModel, modeViewModel) = server.m_userState.Modes.First();
                        }
                        else
                        {
                            // As in Recycle, this error does not return by itself.
                            result.ErrorMessages.Add("No Test exists to modify.");
                        }
                    }
                    else
                    {
                        if (!server.m_userState.ModeIds.Contains(test.Id))
                        {
                            result.ErrorMessages.Add($"Invalid Test Id ({test.Id}).");
                            return;
                        }

                        (modeModel, modeViewModel) = server.m_userState.Modes.First(x => x.Item1.Id == test.Id);
                    }
                }

                // Stops the method when the branches above have left no mode model. The message
                // shows test.Id as given, which can be null or empty in the no-id cases.
                if (modeModel == null)
                {
                    result.ErrorMessages.Add($"Invalid Test Id ({test.Id}).");
                    return;
                }

                // An empty name keeps the current name.
                if (!string.IsNullOrEmpty(test.Name))
                {
                    // The name is set through the view model, whereas Tags and Trigger below are
                    // written straight to modeModel.
                    modeViewModel.Name = test.Name;
                }

                if (test.Tags != null)
                {
                    // Tags replace the test's existing tags rather than being merged. Each tag is
                    // also added to the user's tag set.
                    modeModel.Tags.Clear();
                    foreach (var tag in test.Tags)
                    {
                        modeModel.Tags.Add(tag);
                        server.m_userState.AddTagsetTag(tag);
                    }
                }

                // The trigger changes only when the request gives one. FromUnifyApi maps the API
                // enum to the platform value.
                if (test.TriggerMode != null)
                {
                    modeModel.Trigger = test.TriggerMode.Value.FromUnifyApi();
                }

                // Only the first channel is configured.
                channel = modeViewModel.Channels[0];
                // Reconciliation runs only when the channel already has traces and the request
                // lists traces. In New mode the id lists are built, but neither mode-specific
                // branch below applies.
                if (channel.Traces.Count > 0 && test.Traces != null)
                {
                    // oldTraceIds holds every trace already on the channel. matchedTraceIds holds
                    // those a request trace names explicitly. An id-less request trace later takes
                    // the first existing trace that is not yet matched; only when none is left
                    // does it get a brand-new trace.
                    var oldTraceIds = new List<string>();
                    var matchedTraceIds = new List<string>();
                    // Ids are captured in channel.Traces order, so position i in oldTraceIds is
                    // also that trace's index for RemoveTrace in the removal passes.
                    foreach (var existingTrace in channel.Traces)
                    {
                        oldTraceIds.Add(existingTrace.Model.Id);
                    }

                    // A request id counts as matched only if it exists on the channel. An unknown
                    // id is left for the mode branch to report.
                    foreach (var trace in test.Traces)
                    {
                        if (!string.IsNullOrEmpty(trace.Id))
                        {
                            if (oldTraceIds.Contains(trace.Id))
                            {
                                matchedTraceIds.Add(trace.Id);
                            }
                        }
                    }

                    // In Recycle, named traces are reset with RecycleTrace. An id-less trace takes
                    // over an unmatched existing trace or becomes a new one, and existing traces
                    // that no request trace names are removed at the end.
                    if (configurationMode == ConfigurationMode.Recycle)
                    {
                        foreach (var trace in test.Traces)
                        {
                            if (!string.IsNullOrEmpty(trace.Id))
                            {
                                // FirstOrDefault is used because the id has not been validated
                                // yet. A miss is reported without stopping, and the settings loop
                                // stops later when it reaches the same id.
                                var requestedTrace = channel.Traces.FirstOrDefault(x => x.Model.Id == trace.Id);
                                if (requestedTrace != null)
                                {
                                    // Recycle resets every named trace, whereas Modify leaves
                                    // named traces as they are.
                                    server.RecycleTrace(requestedTrace);
                                }
                                else
                                {
                                    result.ErrorMessages.Add($"Invalid Trace Id ({trace.Id}).");
                                }
                            }
                            else
                            {
                                // Example: with 3 existing traces, 1 of them matched by id, the
                                // count test passes, and the first of the other 2 in channel order
                                // is recycled and assigned to this request trace.
                                if (oldTraceIds.Count > matchedTraceIds.Count)
                                {
                                    foreach (var traceId in oldTraceIds)
                                    {
                                        if (!matchedTraceIds.Contains(traceId))
                                        {
                                            var unusedTrace = channel.Traces.First(x => x.Model.Id == traceId);
                                            if (unusedTrace != null)
                                            {
                                                server.RecycleTrace(unusedTrace);
                                                // Writing the reused id back into the request does
                                                // two things. It keeps this trace out of the removal
                                                // pass below, and it lets the settings loop find its
                                                // view model.
                                                trace.Id = traceId;
                                                // Marking the trace matched keeps the next id-less
                                                // request trace from taking the same existing trace.
                                                matchedTraceIds.Add(traceId);
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // This branch is reached only when every existing trace is
                                    // already matched, so the request trace becomes a new trace
                                    // and must carry both types.
                                    if (trace.InstrumentType == null)
                                    {
                                        result.ErrorMessages.Add("Unable to create a new trace without specifying an instrument type.");
                                        return;
                                    }

                                    if (trace.MeasurementType == null)
                                    {
                                        result.ErrorMessages.Add("Unable to create a new trace without specifying a measurement type.");
                                        return;
                                    }

                                    // The new trace's id goes back into the request so the
                                    // settings loop can find it. The id is not in oldTraceIds, so
                                    // the removal pass below leaves this trace alone.
                                    var traceModel = new TraceModel(channel.Model, server.m_userState.GetPort("Port 1", true),
                                        server.m_userState.GetPort("Port 2", true));
                                    trace.Id = traceModel.Id;
                                    channel.Model.AddTrace(traceModel);
                                }
                            }
                        }

                        // Walks backwards so that removing a trace by index does not shift the
                        // traces still to be checked. oldTraceIds is trimmed in step so it stays
                        // aligned with the channel's trace indices. Any existing trace that no
                        // request trace now names is removed, including ones left over after
                        // id-less traces were matched.
                        for (var i = oldTraceIds.Count - 1; i >= 0; i--)
                        {
                            // A trace is kept when any request trace carries its id, whether given
                            // by the caller or written in above. Example: old traces A, B and C
                            // with a request naming only B removes C at index 2, then A at index
                            // 0.
                            if (!test.Traces.Any(x => x.Id == oldTraceIds[i]))
                            {
                                channel.Model.RemoveTrace(i);
                                oldTraceIds.Remove(oldTraceIds[i]);
                            }
                        }
                    }
                    else if (configurationMode == ConfigurationMode.Modify)
                    {
                        // In Modify, unknown ids are reported without stopping. An id-less trace
                        // first tries the single-trace shortcut, then an unmatched existing trace,
                        // and is created only if neither applies.
                        foreach (var trace in test.Traces)
                        {
                            if (!string.IsNullOrEmpty(trace.Id))
                            {
                                if (!oldTraceIds.Contains(trace.Id))
                                {
                                    // Processing goes on after this error, and the settings loop
                                    // stops later when it reaches this id.
                                    result.ErrorMessages.Add($"Invalid Trace Id ({trace.Id}).");
                                }
                            }
                            else
                            {
                                // When exactly one trace exists and exactly one id-less trace is
                                // requested, it is taken over as is, without being recycled, so
                                // its current settings survive in Modify mode.
                                if (oldTraceIds.Count == 1 && test.Traces.Count == 1)
                                {
                                    test.Traces[0].Id = oldTraceIds[0];
                                    continue;
                                }

                                // The selection is the same as in Recycle: the first unmatched
                                // existing trace in channel order is reset with RecycleTrace and
                                // given to this request trace. On this path the trace's earlier
                                // settings are therefore not kept, even in Modify.
                                if (oldTraceIds.Count > matchedTraceIds.Count)
                                {
                                    foreach (var traceId in oldTraceIds)
                                    {
                                        if (!matchedTraceIds.Contains(traceId))
                                        {
                                            var unusedTrace = channel.Traces.First(x => x.Model.Id == traceId);
                                            if (unusedTrace != null)
                                            {
                                                server.RecycleTrace(unusedTrace);
                                                trace.Id = traceId;
                                                matchedTraceIds.Add(traceId);
                                                break;
                                            }
                                        }
                                    }

                                    // The id-less trace was given an unused existing trace, so no
                                    // new trace is created for it.
                                    continue;
                                }

                                // A trace is created in Modify only when no unmatched existing
                                // trace is left for it.
                                if (trace.InstrumentType == null)
                                {
                                    result.ErrorMessages.Add("Unable to create a new trace without specifying an instrument type.");
                                    return;
                                }

                                if (trace.MeasurementType == null)
                                {
                                    result.ErrorMessages.Add("Unable to create a new trace without specifying a measurement type.");
                                    return;
                                }

                                // As in Recycle, the created trace is not in oldTraceIds, so the
                                // removal pass below keeps it.
                                var traceModel = new TraceModel(channel.Model, server.m_userState.GetPort("Port 1", true),
                                    server.m_userState.GetPort("Port 2", true));
                                trace.Id = traceModel.Id;
                                channel.Model.AddTrace(traceModel);
                            }
                        }

                        // Walks backwards so that removing a trace by index does not shift the
                        // traces still to be checked. oldTraceIds is kept aligned with the
                        // channel's trace indices. Existing traces that no request trace names are
                        // removed.
                        for (var i = oldTraceIds.Count - 1; i >= 0; i--)
                        {
                            if (!test.Traces.Any(x => x.Id == oldTraceIds[i]))
                            {
                                channel.Model.RemoveTrace(i);
                                oldTraceIds.Remove(oldTraceIds[i]);
                            }
                        }
                    }
                }

                // In the settings loop, each request trace is matched to its view model by id and
                // every non-null field is applied. Null fields keep their current values, and some
                // steps depend on the order noted below.
                if (test.Traces != null)
                {
                    foreach (var trace in test.Traces)
                    {
                        // By now every request trace must have an id, given by the caller or
                        // written in by the steps above. A miss stops the method, so later traces,
                        // marker reference resolution and Subplots are not applied.
                        var traceViewModel = channel.Traces.FirstOrDefault(x => x.Model.Id == trace.Id);
                        if (traceViewModel == null)
                        {
                            result.ErrorMessages.Add($"Invalid Trace Id ({trace.Id}).");
                            return;
                        }

                        if (trace.InstrumentType != null)
                        {
                            // The instrument type is applied before InstrumentModels, RxBands and
                            // Products are read below, so those lists are read after this
                            // assignment.
                            traceViewModel.InstrumentType = trace.InstrumentType.Value.FromUnifyApi();
                        }

                        if (trace.InstrumentModel != null)
                        {
                            // An unknown model is reported together with the allowed list, and the
                            // current model is kept.
                            if (traceViewModel.InstrumentModels.Contains(trace.InstrumentModel))
                            {
                                traceViewModel.InstrumentModel = trace.InstrumentModel;
                            }
                            else
                            {
                                result.ErrorMessages.Add(
                                    $"Trace: {trace.Id} - InstrumentModel: invalid value. Must be one of [{string.Join(", ", traceViewModel.InstrumentModels)}]");
                            }
                        }

                        if (trace.MeasurementType != null)
                        {
                            // Type is set before the X axis section, which reads
                            // traceViewModel.Type to choose the allowed X units.
                            traceViewModel.Type = trace.MeasurementType.Value.FromUnifyApi();
                        }

                        if (trace.Ports != null && trace.Ports.Count > 0)
                        {
                            // The port is taken by its name only to learn its id, then released.
                            // Port1 is the view model's own port entry with that id. The first
                            // number in Ports sets Port1 and the second sets Port2.
                            var port = modeModel.UserState.GetPort(UserStateModel.PortNumberToName(trace.Ports[0]), true);
                            // First throws if the view model lists no port with that id. The outer
                            // catch then reports the exception and ends the method.
                            traceViewModel.Port1 = traceViewModel.Ports.First(x =>
                                x.Model.Id == port.Id);
                            modeModel.UserState.ReleasePort(port);
                        }

                        // Port2 uses the same lookup. Entries in Ports after the second one are
                        // ignored.
                        if (trace.Ports != null && trace.Ports.Count > 1)
                        {
                            var port = modeModel.UserState.GetPort(UserStateModel.PortNumberToName(trace.Ports[1]), true);
                            traceViewModel.Port2 = traceViewModel.Ports.First(x =>
                                x.Model.Id == port.Id);
                            modeModel.UserState.ReleasePort(port);
                        }

                        if (trace.NumPoints != null)
                        {
                            // NumPoints is applied as given, with no range check at this point.
                            traceViewModel.NumPoints = trace.NumPoints.Value;
                        }

                        if (trace.TimeMode != null)
                        {
                            // This rule is checked only when NumPoints comes in the same request.
                            // TimeMode is applied even when the error is reported.
                            if (trace.TimeMode.Value && trace.NumPoints.HasValue && trace.NumPoints != 1)
                            {
                                result.ErrorMessages.Add($"Trace: {trace.Id} - timemode: NumPoints must be set to 1 for TimeMode traces");
                            }

                            traceViewModel.TimeMode = trace.TimeMode.Value;
                        }

                        if (trace.Duration_s != null)
                        {
                            // Duration_s and UseDuration are set independently, so giving
                            // Duration_s alone does not change UseDuration.
                            traceViewModel.Duration_s = trace.Duration_s.Value;
                        }

                        if (trace.UseDuration != null)
                        {
                            traceViewModel.UseDuration = trace.UseDuration.Value;
                        }

                        if (trace.Group.HasValue)
                        {
                            // Example: a group of 0 or -2 adds an error and is replaced in the
                            // request object by 1.
                            if (trace.Group.Value < 1)
                            {
                                result.ErrorMessages.Add($"Trace: {trace.Id} - group: Value must be 1 or more");
                                // The corrected value is written into the request object as well,
                                // so the assignment below reads 1.
                                trace.Group = 1;
                            }

                            // The API group is 1-based and the model group is 0-based. For
                            // example, group 3 is stored as 2. A value below 1 is reported and
                            // then treated as 1, which is stored as 0.
                            traceViewModel.Model.Group = trace.Group.Value - 1;
                        }

                        if (trace.RxBandName != null)
                        {
                            // The band name must match an entry of RxBands as given. An unknown
                            // name is reported and the current band is kept.
                            if (traceViewModel.RxBands.Contains(trace.RxBandName))
                            {
                                traceViewModel.RxBand = trace.RxBandName;
                            }
                            else
                            {
                                result.ErrorMessages.Add(
                                    $"Trace: {trace.Id} - rxBand: Invalid value '{trace.RxBandName}', must be one of [{string.Join(", ", traceViewModel.RxBands)}].");
                            }
                        }

                        // Unlike RxBandName, an empty product name is treated like a missing one
                        // and skipped.
                        if (!string.IsNullOrEmpty(trace.ProductName))
                        {
                            if (traceViewModel.Products.Contains(trace.ProductName))
                            {
                                traceViewModel.Product = trace.ProductName;
                            }
                            else
                            {
                                result.ErrorMessages.Add(
                                    $"Trace: {trace.Id} - product: Invalid value '{trace.ProductName}', must be one of [{string.Join(", ", traceViewModel.Products)}].");
                            }
                        }

                        // Runs only for New and Recycle, and runs before the frequency settings
                        // below. This order means explicit frequencies in the request are applied
                        // after whatever this command sets, so the request values win.
                        if (configurationMode == ConfigurationMode.New || configurationMode == ConfigurationMode.Recycle)
                        {
                            // Execute is called with a null parameter. Modify skips this step, so
                            // the trace keeps its current setup apart from the fields the request
                            // gives.
                            traceViewModel.MagicWandCommand.Execute(null);
                        }

                        if (trace.FrequencyRange_kHz?.Start != null)
                        {
                            // Request frequencies are always in kHz and are converted to the
                            // trace's display unit. For example, 1500 kHz with a MHz display unit
                            // becomes 1.5.
                            traceViewModel.StartFrequency = Units.Convert(traceViewModel.FrequencyUnit, trace.FrequencyRange_kHz.Start.Value,
                                Unit.kHz);
                        }

                        // The stop frequency uses the same kHz-to-display-unit conversion as the
                        // start. Start and stop are set separately, so either can be given alone.
                        if (trace.FrequencyRange_kHz?.End != null)
                        {
                            traceViewModel.StopFrequency = Units.Convert(traceViewModel.FrequencyUnit, trace.FrequencyRange_kHz.End.Value,
                                Unit.kHz);
                        }

                        // Both transmit ranges follow the same pattern. For example, 2400000 kHz
                        // becomes 2.4 when the display unit is GHz.
                        if (trace.Tx1FrequencyRange_kHz?.Start != null)
                        {
                            traceViewModel.TxStartFrequency1 = Units.Convert(traceViewModel.FrequencyUnit,
                                trace.Tx1FrequencyRange_kHz.Start.Value, Unit.kHz);
                        }

                        if (trace.Tx1FrequencyRange_kHz?.End != null)
                        {
                            traceViewModel.TxStopFrequency1 = Units.Convert(traceViewModel.FrequencyUnit, trace.Tx1FrequencyRange_kHz.End.Value,
                                Unit.kHz);
                        }

                        if (trace.Tx2FrequencyRange_kHz?.Start != null)
                        {
                            traceViewModel.TxStartFrequency2 = Units.Convert(traceViewModel.FrequencyUnit,
                                trace.Tx2FrequencyRange_kHz.Start.Value, Unit.kHz);
                        }

                        if (trace.Tx2FrequencyRange_kHz?.End != null)
                        {
                            traceViewModel.TxStopFrequency2 = Units.Convert(traceViewModel.FrequencyUnit, trace.Tx2FrequencyRange_kHz.End.Value,
                                Unit.kHz);
                        }

                        if (trace.Tx1PowerSetpoint_dBm != null)
                        {
                            // Power setpoints are in dBm on both sides and are not converted.
                            // These request values are also passed to the marker Y conversions
                            // further down.
                            traceViewModel.PowerSetpoint1_dBm = trace.Tx1PowerSetpoint_dBm.Value;
                        }

                        if (trace.Tx2PowerSetpoint_dBm != null)
                        {
                            traceViewModel.PowerSetpoint2_dBm = trace.Tx2PowerSetpoint_dBm.Value;
                        }

                        if (trace.RxFrequencyStep_kHz != null)
                        {
                            // The step must equal a listed step exactly after conversion to the
                            // display unit. A step that is close but not equal is rejected.
                            if (traceViewModel.RxSweepSteps.Contains(
                                    Units.Convert(traceViewModel.FrequencyUnit, trace.RxFrequencyStep_kHz.Value, Unit.kHz)))
                            {
                                traceViewModel.RxSweepStep = Units.Convert(traceViewModel.FrequencyUnit, trace.RxFrequencyStep_kHz.Value,
                                    Unit.kHz);
                            }
                            else
                            {
                                // The allowed steps are reported back in kHz, so the caller sees
                                // them in the same unit the request uses.
                                var validSteps = new List<double>();
                                foreach (var step in traceViewModel.RxSweepSteps)
                                {
                                    // This conversion runs the other way, from the display unit
                                    // back to kHz. For example, a 0.1 MHz step is listed as 100.
                                    validSteps.Add(Units.Convert(Unit.kHz, step, traceViewModel.FrequencyUnit));
                                }

                                result.ErrorMessages.Add(
                                    $"Trace: {trace.Id} - rxSweepStep_kHz: Invalid value '{trace.RxFrequencyStep_kHz.Value}', must be one of [{string.Join(", ", validSteps)}].");
                            }
                        }

                        if (trace.Range_m != null)
                        {
                            // Range_m is converted from meters to the trace's distance unit. For
                            // example, 100 m becomes about 328.08 when that unit is feet.
                            traceViewModel.DTFRange = Units.Convert(traceViewModel.DistanceUnit, trace.Range_m.Value, Unit.m);
                        }

                        if (trace.VelocityFactor != null)
                        {
                            // The velocity factor and the cable loss are stored without conversion
                            // or range checks.
                            traceViewModel.DTFVelocityFactor = trace.VelocityFactor.Value;
                        }

                        if (trace.DTFCableLoss_dB_per_m != null)
                        {
                            traceViewModel.DTFCableLoss_dB_per_m = trace.DTFCableLoss_dB_per_m.Value;
                        }

                        if (trace.HoldFunction != null)
                        {
                            // Off only disables hold and leaves the stored hold function as it is.
                            // Any value other than Max selects Min.
                            if (trace.HoldFunction.Value == HoldFunction.Off)
                            {
                                traceViewModel.Model.HoldEnabled = false;
                            }
                            else
                            {
                                traceViewModel.HoldFunction = trace.HoldFunction.Value == HoldFunction.Max
                                    ? TraceHoldFunction.Max
                                    : TraceHoldFunction.Min;
                                traceViewModel.Model.HoldEnabled = true;
                            }
                        }

                        if (!string.IsNullOrEmpty(trace.TraceMath))
                        {
                            // Each option is matched by comparing its ToString text with the
                            // request, ignoring case. The error message lists the same ToString
                            // texts.
                            var mathModel = traceViewModel.TraceMathOptions.FirstOrDefault(x =>
                                string.Equals(x.ToString(), trace.TraceMath, StringComparison.InvariantCultureIgnoreCase));
                            if (mathModel != null)
                            {
                                traceViewModel.TraceMath = mathModel;
                            }
                            else
                            {
                                result.ErrorMessages.Add($"Trace: {trace.Id} - traceMath: Invalid value '{trace.TraceMath}', must be one of " +
                                                         $"[{string.Join(", ", traceViewModel.TraceMathOptions)}].");
                            }
                        }

                        if (trace.XAxis != null)
                        {
                            if (trace.XAxis.Unit != null)
                            {
                                // These arrays define the X units accepted for each kind of trace,
                                // and each error message lists the array that applied.
                                var frequencyUnits = new Unit[3]
                                {
                                    Unit.kHz,
                                    Unit.MHz,
                                    Unit.GHz
                                };
                                var timeUnits = new Unit[3]
                                {
                                    Unit.s,
                                    Unit.ms,
                                    Unit.us
                                };
                                var distanceUnits = new Unit[2]
                                {
                                    Unit.m,
                                    Unit.ft
                                };
                                // The X unit is stored in AppState, so it applies to every trace,
                                // not just this one. The allowed list depends on the trace: time
                                // units for TimeMode, distance units for DTF and PowerDTF, and
                                // frequency units otherwise.
                                if (traceViewModel.TimeMode)
                                {
                                    // TimeMode is read back from the view model, so a TimeMode set
                                    // earlier in this same request already decides which list
                                    // applies.
                                    if (timeUnits.Contains(trace.XAxis.Unit.Value))
                                    {
                                        server.m_configurationManager.AppState.TimeUnit = trace.XAxis.Unit.Value;
                                    }
                                    else
                                    {
                                        result.ErrorMessages.Add(
                                            $"Trace: {trace.Id} - xaxis.units: Invalid value '{trace.XAxis.Unit.Value}', must be one of [{string.Join(", ", timeUnits)}].");
                                    }
                                }
                                else if (traceViewModel.Type == MeasurementType.DTF ||
                                         traceViewModel.Type == MeasurementType.PowerDTF)
                                {
                                    // DTF and PowerDTF traces take a distance unit. Type was
                                    // already set from the request above if the request gave one.
                                    if (distanceUnits.Contains(trace.XAxis.Unit.Value))
                                    {
                                        server.m_configurationManager.AppState.DistanceUnit = trace.XAxis.Unit.Value;
                                    }
                                    else
                                    {
                                        result.ErrorMessages.Add(
                                            $"Trace: {trace.Id} - xaxis.units: Invalid value '{trace.XAxis.Unit.Value}', must be one of [{string.Join(", ", distanceUnits)}].");
                                    }
                                }
                                else if (frequencyUnits.Contains(trace.XAxis.Unit.Value))
                                {
                                    server.m_configurationManager.AppState.FrequencyUnit = trace.XAxis.Unit.Value;
                                }
                                else
                                {
                                    result.ErrorMessages.Add(
                                        $"Trace: {trace.Id} - xaxis.units: Invalid value '{trace.XAxis.Unit.Value}', must be one of [{string.Join(", ", frequencyUnits)}].");
                                }
                            }

                            // The X axis is looked up on the plot of the trace's channel, so its
                            // range, autoscale and lock belong to that channel's plot and not to
                            // the trace itself.
                            var xAxis = traceViewModel.Channel.Plot.Axes.FirstOrDefault(x => x.Axis == Axis.XAxis);
                            if (trace.XAxis.UseRange != null)
                            {
                                // UseRange true turns autoscaling off, so the Minimum and Maximum
                                // given here stay in effect.
                                xAxis.Model.IsAuto = !trace.XAxis.UseRange.Value;
                            }

                            if (trace.XAxis.Range?.Start != null)
                            {
                                var minimum = trace.XAxis.Range.Start.Value;
                                // The range is given in the request's X unit and is converted into
                                // the axis's current unit before it is set.
                                if (trace.XAxis.Unit != null && trace.XAxis.Unit.Value != traceViewModel.XAxisUnit)
                                {
                                    // Example: with request unit MHz and axis unit kHz, a Start of
                                    // 1.5 becomes a minimum of 1500.
                                    minimum = Units.Convert(traceViewModel.XAxisUnit, minimum,
                                        trace.XAxis.Unit.Value);
                                }

                                xAxis.Minimum = minimum;
                            }

                            // Maximum is converted exactly like Minimum, and the two are set
                            // independently of each other.
                            if (trace.XAxis.Range?.End != null)
                            {
                                var maximum = trace.XAxis.Range.End.Value;
                                if (trace.XAxis.Unit != null && trace.XAxis.Unit.Value != traceViewModel.XAxisUnit)
                                {
                                    maximum = Units.Convert(traceViewModel.XAxisUnit, maximum,
                                        trace.XAxis.Unit.Value);
                                }

                                xAxis.Maximum = maximum;
                            }

                            if (trace.XAxis.Locked != null)
                            {
                                // Locked is applied independently of UseRange and the range
                                // values.
                                xAxis.IsLocked = trace.XAxis.Locked.Value;
                            }
                        }

                        if (trace.YAxis != null)
                        {
                            if (trace.YAxis.Unit != null)
                            {
                                // The Y unit must be one of the trace's Formats, and an accepted
                                // value becomes the trace's format.
                                if (traceViewModel.Formats.Contains(trace.YAxis.Unit.Value))
                                {
                                    traceViewModel.Format = trace.YAxis.Unit.Value;
                                }
                                else
                                {
                                    result.ErrorMessages.Add(
                                        $"Trace: {trace.Id} - yaxis.units: Invalid value '{trace.YAxis.Unit.Value}', must be one of [{string.Join(", ", traceViewModel.Formats)}].");
                                }
                            }

                            // The Y axis is found on the same channel plot. UseRange is handled as
                            // on the X axis, where true turns autoscaling off.
                            var yAxis = traceViewModel.Channel.Plot.Axes.FirstOrDefault(x => x.Axis == Axis.YAxis);
                            if (trace.YAxis.UseRange != null)
                            {
                                yAxis.Model.IsAuto = !trace.YAxis.UseRange.Value;
                            }

                            if (trace.YAxis.Range?.Start != null)
                            {
                                // The Y range is taken as is, in the trace's current format; no
                                // unit conversion is made.
                                yAxis.Minimum = trace.YAxis.Range.Start.Value;
                            }

                            if (trace.YAxis.Range?.End != null)
                            {
                                yAxis.Maximum = trace.YAxis.Range.End.Value;
                            }

                            if (trace.YAxis.Locked != null)
                            {
                                yAxis.IsLocked = trace.YAxis.Locked.Value;
                            }
                        }

                        if (trace.Tags != null)
                        {
                            // Tags replace the trace's existing tags rather than being merged.
                            // Each tag is also added to the user's tag set.
                            traceViewModel.Model.Tags.Clear();
                            foreach (var tag in trace.Tags)
                            {
                                traceViewModel.Model.Tags.Add(tag);
                                server.m_userState.AddTagsetTag(tag);
                            }
                        }

                        if (trace.TraceLimits != null)
                        {
                            foreach (var traceLimit in trace.TraceLimits)
                            {
                                // Each limit is matched to an existing one or created. Either way
                                // it is then run through Modify using the found id, so every field
                                // of the request is applied.
                                var limitViewModel =
                                    server.FindMatchingLimit(traceLimit.Limit, traceViewModel);
                                // When no existing limit matches, the limit is created through
                                // ConfigureLimit in New mode. Its messages are copied only when
                                // creation fails.
                                if (limitViewModel == null)
                                {
                                    var newLimitResult = server.ConfigureLimit(connectionId,
                                        traceLimit.Limit, ConfigurationMode.New);
                                    // On success, limitViewModel is found again in the trace's
                                    // Limits. First throws if nothing matches, and the outer catch
                                    // reports that.
                                    if (newLimitResult.Success)
                                    {
                                        // The new limit is found again by name, Min and Max. A
                                        // null Min or Max is compared as 0.
                                        limitViewModel = traceViewModel.Limits.First(x =>
                                            string.Equals(x.Name, newLimitResult.Name,
                                                StringComparison.InvariantCulture) &&
                                            Gardezo.Platform.Units.Units.IsEqual(x.Min, newLimitResult.Min ?? 0) &&
                                            Gardezo.Platform.Units.Units.IsEqual(x.Max, newLimitResult.Max ?? 0));
                                    }
                                    else
                                    {
                                        // Messages are prefixed with the trace id so the caller
                                        // can tell which trace they belong to. limitViewModel
                                        // stays null, so this limit is skipped below.
                                        foreach (var message in newLimitResult.ErrorMessages)
                                        {
                                            result.ErrorMessages.Add($"Trace: {trace.Id} - limits: {message}");
                                        }

                                        foreach (var message in newLimitResult.WarningMessages)
                                        {
                                            result.WarningMessages.Add($"Trace: {trace.Id} - limits: {message}");
                                        }
                                    }
                                }

                                if (limitViewModel != null)
                                {
                                    // The request's limit id is overwritten with the resolved id.
                                    // The Modify call then targets that limit, and the disable
                                    // pass below counts it as present.
                                    traceLimit.Limit.Id = limitViewModel.Model.Id;
                                    var limitConfigurationResult = server.ConfigureLimit(connectionId,
                                        traceLimit.Limit, ConfigurationMode.Modify);
                                    // Messages are copied only when Modify fails. Warnings
                                    // returned with a successful result are not passed on.
                                    if (!limitConfigurationResult.Success)
                                    {
                                        foreach (var message in limitConfigurationResult.ErrorMessages)
                                        {
                                            result.ErrorMessages.Add($"Trace: {trace.Id} - limits: {message}");
                                        }

                                        foreach (var message in limitConfigurationResult.WarningMessages)
                                        {
                                            result.WarningMessages.Add($"Trace: {trace.Id} - limits: {message}");
                                        }
                                    }

                                    // Enabled is applied after the Modify call and only when the
                                    // request gives it.
                                    if (traceLimit.Enabled != null)
                                    {
                                        limitViewModel.IsEnabled = traceLimit.Enabled.Value;
                                    }
                                }
                            }

                            // Limits missing from the request are disabled, not deleted.
                            foreach (var existingLimit in traceViewModel.Limits)
                            {
                                // Matching is by Limit.Id, which was set above for every request
                                // limit that resolved to a view model.
                                if (!trace.TraceLimits.Any(x =>
                                        x.Limit.Id == existingLimit.Model.Id))
                                {
                                    existingLimit.IsEnabled = false;
                                }
                            }
                        }

                        // A null marker list leaves the trace's markers untouched. An empty list
                        // removes all of them through the loop below.
                        if (trace.Markers == null)
                        {
                            // Markers are the last section of the loop body, so this continue
                            // skips only the marker handling for this trace.
                            continue;
                        }

                        // Existing marker ids are collected first so that their positions match
                        // the indices RemoveMarker expects.
                        if (traceViewModel.Markers.Count > 0)
                        {
                            var currentMarkers = new List<string>();
                            foreach (var existingMarker in traceViewModel.Markers)
                            {
                                currentMarkers.Add(existingMarker.Model.Id);
                            }

                            // Walks backwards so that removal by index does not shift markers
                            // still to be checked. Only markers the request names by id are kept.
                            for (var i = currentMarkers.Count - 1; i >= 0; i--)
                            {
                                // Example: markers M1, M2 and M3 with a request naming only M2
                                // removes index 2, then index 0, leaving M2.
                                if (!trace.Markers.Any(x => x.Id == currentMarkers[i]))
                                {
                                    traceViewModel.Model.RemoveMarker(i);
                                }
                            }
                        }

                        foreach (var marker in trace.Markers)
                        {
                            // An id-less marker is new. It is created only after every check
                            // passes; otherwise it is skipped and the rest of the request is still
                            // applied.
                            if (string.IsNullOrEmpty(marker.Id))
                            {
                                if (marker.Type == null)
                                {
                                    result.ErrorMessages.Add($"Trace: {trace.Id} - marker: No marker type selected for new marker.");
                                    continue;
                                }

                                // The Offset type and the BetweenMarkers search are refused only
                                // when a marker is being created. These checks do not run for
                                // markers that already have an id.
                                if (marker.Type == MarkerType.Offset)
                                {
                                    result.ErrorMessages.Add($"Trace: {trace.Id} - marker: Offset markers currently not supported.");
                                    continue;
                                }

                                if (marker.SearchType == MarkerSearchType.BetweenMarkers)
                                {
                                    result.ErrorMessages.Add($"Trace: {trace.Id} - marker: MarkerSearchType BetweenMarkers currently not supported.");
                                    continue;
                                }

                                // Amplitude search is accepted for a new marker only with the
                                // Delta or Noise type.
                                if (marker.SearchType == MarkerSearchType.Amplitude &&
                                    marker.Type.Value != MarkerType.Delta && marker.Type.Value != MarkerType.Noise)
                                {
                                    result.ErrorMessages.Add($"Trace: {trace.Id} - marker: No marker range type selected for new marker.");
                                    continue;
                                }

                                // These unit checks run only for new markers.
                                if ((marker.XOffset != null || marker.XTarget != null) && marker.XUnit == null)
                                {
                                    result.ErrorMessages.Add($"Trace: {trace.Id} - marker: Must specify XUnit when specifying an X value.");
                                    continue;
                                }

                                if ((marker.YThreshold != null || marker.YTarget != null) && marker.YUnit == null)
                                {
                                    result.ErrorMessages.Add($"Trace: {trace.Id} - marker: Must specify YUnit when specifying a Y value.");
                                    continue;
                                }

                                // Writing the new id into the request lets the code below handle
                                // the new marker exactly like an existing one.
                                var markerModel = new MarkerModel();
                                traceViewModel.Model.AddMarker(markerModel);
                                marker.Id = markerModel.Id;
                            }

                            var markerViewModel =
                                traceViewModel.Markers.FirstOrDefault(x => x.Model.Id == marker.Id);
                            // A caller-supplied id that matches no marker on this trace is
                            // reported, and only that marker is skipped.
                            if (markerViewModel == null)
                            {
                                result.ErrorMessages.Add($"Trace: {trace.Id} - marker: Invalid Marker Id ({marker.Id}).");
                                continue;
                            }

                            // markerType and searchType start as the marker's current values,
                            // split out of its single internal type.
                            var markerType = markerViewModel.Model.Type.ToUnifyApi(out var searchType);
                            // If only one of Type or SearchType is given, the marker's current
                            // value of the other one is kept. markerType and searchType are then
                            // re-read so the warnings below use the final combination.
                            if (marker.Type != null || marker.SearchType != null)
                            {
                                try
                                {
                                    // Some type and search combinations cannot be converted and
                                    // throw an exception. The error is reported for this marker
                                    // only, and processing continues with the next one.
                                    markerViewModel.Model.Type = marker.Type != null
                                        ? marker.Type.Value.FromUnifyApi(
                                            marker.SearchType.GetValueOrDefault(searchType))
                                        : markerType.FromUnifyApi(marker.SearchType.GetValueOrDefault(searchType));
                                    markerType = markerViewModel.Model.Type.ToUnifyApi(out searchType);
                                }
                                catch (Exception ex)
                                {
                                    result.ErrorMessages.Add($"Trace: {trace.Id} - marker: {ex.Message}");
                                    continue;
                                }
                            }

                            // For an existing marker, a missing XUnit is reported but the marker
                            // is not skipped. A new marker in that state was already skipped by
                            // the earlier check.
                            if (marker.XTarget != null && marker.XUnit == null)
                            {
                                result.ErrorMessages.Add($"Trace: {trace.Id} - marker: Must specify XUnit when specifying an X value.");
                            }
                            else if (marker.XTarget != null)
                            {
                                // XTarget is converted from the request's XUnit into the marker's
                                // own X unit.
                                markerViewModel.Model.XValue = markerViewModel.Model.XUnit
                                    .Convert(marker.XTarget.Value,
                                        marker.XUnit.Value.FromUnifyApi());
                                // The X target is stored for every marker type. The warning only
                                // says it has no effect unless the type is Peak or Normal or the
                                // search is Amplitude.
                                if (markerType != MarkerType.Peak && markerType != MarkerType.Normal && searchType != MarkerSearchType.Amplitude)
                                {
                                    result.WarningMessages.Add(
                                        $"Trace: {trace.Id} - marker: XTarget Value not valid (unused) for {markerType}:{searchType} markers.");
                                }
                            }

                            if (marker.YTarget != null)
                            {
                                // The Y target is converted from the request's YUnit into the
                                // marker's format. The request trace's Tx1 and Tx2 setpoints are
                                // passed to the conversion and are null when not given.
                                markerViewModel.Model.YValue = markerViewModel.Model.Format.Convert(
                                    marker.YTarget.Value,
                                    marker.YUnit.Value.FromUnifyApi(), trace.Tx1PowerSetpoint_dBm,
                                    trace.Tx2PowerSetpoint_dBm);
                                // Any type other than Peak gets a warning that YTarget is unused,
                                // but the value is still stored.
                                if (markerType != MarkerType.Peak)
                                {
                                    result.WarningMessages.Add(
                                        $"Trace: {trace.Id} - marker: YTarget Value not valid (unused) for {markerType}:{searchType} markers.");
                                }
                            }

                            if (marker.XOffset != null)
                            {
                                result.WarningMessages.Add(
                                    $"Trace: {trace.Id} - marker: Offset type markers currently not supported.");
                                // XOffset is never stored. It always produces the general warning,
                                // plus a second warning when it is nonzero on a marker that is not
                                // of the Offset type.
                                if (markerType != MarkerType.Offset && marker.XOffset != 0.0)
                                {
                                    result.WarningMessages.Add(
                                        $"Trace: {trace.Id} - marker: XOffset Value not valid (unused) for Markers of {markerType} type.");
                                }
                            }

                            // YThreshold writes the same YValue as YTarget. When both are given,
                            // the threshold is applied last and wins.
                            if (marker.YThreshold != null)
                            {
                                markerViewModel.Model.YValue = markerViewModel.Model.Format.Convert(
                                    marker.YThreshold.Value,
                                    marker.YUnit.Value.FromUnifyApi(), trace.Tx1PowerSetpoint_dBm,
                                    trace.Tx2PowerSetpoint_dBm);
                                // The threshold has an effect only with Amplitude search. For any
                                // other search it is still stored, with a warning.
                                if (searchType != MarkerSearchType.Amplitude)
                                {
                                    result.WarningMessages.Add(
                                        $"Trace: {trace.Id} - marker: YThreshold Value not valid (unused) for Markers with {searchType} search type.");
                                }
                            }

                            // An empty Reference1 means the origin. A non-empty one is kept for
                            // later, after all traces and markers exist, so a marker can refer to
                            // one created later in the same request.
                            if (marker.Reference1 != null)
                            {
                                if (marker.Reference1 == "")
                                {
                                    markerViewModel.Reference = MarkerViewModel.ORIGIN;
                                }
                                else
                                {
                                    // The tuple is (trace id, marker id, referenced marker id),
                                    // which the resolution pass reads back as Item1, Item2 and
                                    // Item3.
                                    reference1Markers.Add((traceViewModel.Model.Id, markerViewModel.Model.Id,
                                        marker.Reference1));
                                }
                            }

                            if (marker.Reference2 != null)
                            {
                                // Reference2 is never applied. A non-empty value only adds
                                // warnings, and an empty one is ignored.
                                if (marker.Reference2 != "")
                                {
                                    result.WarningMessages.Add(
                                        $"Trace: {trace.Id} - marker: BetweenMarkers MarkerSearchType / Reference2 value currently not supported.");
                                    if (marker.SearchType != MarkerSearchType.BetweenMarkers)
                                    {
                                        result.WarningMessages.Add(
                                            $"Trace: {trace.Id} - marker: Reference2 value is only used when MarkerSearchType is set to BetweenMarkers.");
                                    }
                                }
                            }

                            if (marker.IsVisible != null)
                            {
                                markerViewModel.Model.IsVisible = marker.IsVisible.Value;
                            }
                        }
                    }
                }

                // Resolves the deferred references now that every marker is in place. An id that
                // is not among the referencing marker's References is reported as an error.
                foreach (var reference in reference1Markers)
                {
                    var referenceTrace =
                        channel.Traces.FirstOrDefault(x => x.Model.Id == reference.Item1);
                    var referencingMarker = referenceTrace?.Markers.FirstOrDefault(x => x.Model.Id == reference.Item2);
                    // A missing trace, referencing marker or referenced marker makes this chain
                    // yield null, and each of these cases gives the same error below.
                    var referencedMarker = referencingMarker?.References.FirstOrDefault(x => x.Model.Id == reference.Item3);
                    if (referencedMarker != null)
                    {
                        referencingMarker.Reference = referencedMarker;
                    }
                    else
                    {
                        result.ErrorMessages.Add($"Trace: {reference.Item1} - marker: {reference.Item2} Invalid Reference.");
                    }
                }

                // This pass only reports entries that cannot be resolved. Unlike the first pass, a
                // reference that is found is not assigned.
                foreach (var reference in reference2Markers)
                {
                    var referenceTrace =
                        channel.Traces.FirstOrDefault(x => x.Model.Id == reference.Item1);
                    var referencingMarker = referenceTrace?.Markers.FirstOrDefault(x => x.Model.Id == reference.Item2);
                    var referencedMarker =
                        referencingMarker?.References.FirstOrDefault(x => x.Model.Id == reference.Item3);
                    if (referencedMarker != null)
                    {
                        continue;
                    }

                    result.ErrorMessages.Add($"Trace: {reference.Item1} - marker: {reference.Item2} Invalid Reference.");
                }

                // When Subplots is null, the method stops here with nothing else to set.
                if (test.Subplots == null)
                {
                    return;
                }

                // The valid range is 1 through the number of traces. For example, 3 traces allow
                // 1, 2 or 3. An out-of-range value is reported but still applied.
                int traceCount = test.Traces?.Count ?? channel.Traces.Count;
                // traceCount uses the request's trace count when traces were sent and the
                // channel's current trace count otherwise.
                if (test.Subplots.Value < 1 || test.Subplots.Value > traceCount)
                {
                    result.ErrorMessages.Add(
                        $"subplots: This value must be between 1 and the number of traces for this test ({traceCount})");
                }

                channel.Model.Subplots = test.Subplots.Value;
            }
            catch (Exception ex)
            {
                // Any unexpected exception is returned to the caller as its full text instead of
                // being rethrown.
                result.ErrorMessages.Add(ex.ToString());
            }
        }
    }
}
