/*
 * Turns remote requests for modes, ports, limits, calibration, markers, traces, zoom and flip into
 * changes on the shared view models and the DataModel singleton, then reads the resulting state
 * back into result objects. Most methods run their work through Task.Factory.StartNew, so a
 * configuration exception thrown inside faults the returned task instead of throwing on the
 * calling thread. Calibrate attaches the OnCalVm handlers to the selected calibration view model
 * before running its command. Those handlers copy progress and errors into the class's progress,
 * progressText and errorMessage members and detach themselves when a run succeeds, fails or is
 * cancelled. Traces are found through m_traces by Id, trace definitions through m_tests, and
 * limits through both LimitInfo and m_limitVm.
 */
using IpaCommon;
using Gardezo.CaaCommon.Exceptions;
using Gardezo.CaaCommon.General;
using Gardezo.CaaCommon.Serialization;
using Gardezo.CaaCommon.Services;
using Gardezo.Platform;
using Gardezo.Platform.Interfaces;
using Gardezo.Platform.Services;
using Gardezo.PimPalClient;
using Gardezo.UnifyApi;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Sweeps;
using Gardezo.UnifyShared.ViewModels;
using Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Utility;
using ViewModels;
using ModeModel = Gardezo.UnifyShared.Models.ModeModel;
using PortModel = Gardezo.UnifyShared.Models.PortModel;
using PortViewModel = Gardezo.UnifyShared.ViewModels.PortViewModel;
using TraceLimit = Gardezo.UnifyApi.TraceLimit;
using TraceViewModel = Gardezo.UnifyShared.ViewModels.TraceViewModel;

namespace Gardezo.UnifyShared.Api
{
    public partial class UnifyApiServer : Server
    {
        /// <summary>
        /// Applies the requested mode through SetMode. On success it returns the m_modeVm.Modes
        /// entry whose first item carries test.Id, converted by m_tests. On failure SetMode's error
        /// text becomes a ModeConfigurationException that faults the returned task.
        /// </summary>
        protected override Task<ModeResult> ConfigureMode(Test test)
        {
            return Task.Factory.StartNew(() =>
            {
                if (SetMode(test, out string errorMessage))
                {
                    var result = new ModeResult();
                    // First throws if no mode entry has this Id, so SetMode must leave a matching
                    // entry behind. The tuple's second item goes into Convert together with the UI
                    // settings.
                    var currentMode = m_modeVm.Modes.First(m => m.Item1.Id == test.Id);
                    result.Mode = m_tests.Convert(currentMode.Item1, m_uiSettings, currentMode.Item2);
                    return result;
                }
                else
                {
                    throw new ModeConfigurationException(errorMessage);
                }
            });
        }

        /// <summary>
        /// Returns the issues SetPort reports when it accepts the port. A rejected configuration
        /// faults the task with a PortConfigurationException carrying SetPort's message.
        /// </summary>
        protected override Task<List<string>> ConfigurePort(PortConfiguration portConfiguration)
        {
            return Task.Factory.StartNew(() =>
            {
                if (SetPort(portConfiguration, out List<string> issues, out string errorMessage))
                {
                    return issues;
                }
                else
                {
                    throw new PortConfigurationException(errorMessage);
                }
            });
        }

        protected override Task<LimitConfigurationResult> ConfigureLimit(LimitConfiguration configuration)
        {
            return Task.Factory.StartNew(() =>
            {
                if (SetLimit(configuration, out string errorMessage))
                {
                    var result = new LimitConfigurationResult();
                    // After SetLimit succeeds, the limit is read back from the live LimitInfo
                    // rather than built from the request, so the result reflects what was stored.
                    // The first trace with the requested Id is taken, then that trace's first
                    // limit of the requested type.
                    result.Trace = ((IRxPropertyService)DataModel.Instance).LimitInfo.Traces.FirstOrDefault(t => t.Id == configuration.TraceId);
                    result.Limit = result.Trace?.Limits.FirstOrDefault(l => l.LimitType == configuration.LimitType);

                    // Both checks sit inside the success branch. If SetLimit reports success but
                    // no matching trace or limit can be found, the task still faults, with a
                    // message naming what is missing.
                    if (result.Trace == null)
                        throw new LimitConfigurationException($"Could not find the trace with Id: {configuration.TraceId} after configuring the limit.");
                    if (result.Limit == null)
                        throw new LimitConfigurationException($"Could not find the limit {configuration.LimitType} for trace '{result.Trace.Name}'.");

                    return result;
                }
                else
                {
                    throw new LimitConfigurationException(errorMessage);
                }
            });
        }

        /// <summary>
        /// Builds one TraceLimit per limit of every trace in LimitInfo; two traces holding three
        /// limits and one limit yield four entries. Each entry carries the model trace and limit,
        /// plus a clone of the limit. The clone's watch, enable, power and range settings are
        /// overwritten with the values shown in the matching limit view model.
        /// </summary>
        protected override Task<List<TraceLimit>> GetLimits()
        {
            return Task.Factory.StartNew(() =>
            {
                var traceLimits = new List<TraceLimit>();
                var traces = ((IRxPropertyService)DataModel.Instance).LimitInfo.Traces;
                var viewModels = m_limitVm.Traces;

                foreach (var trace in traces)
                {
                    // The trace view model is matched to the model trace by Id, and further down
                    // each limit view model is matched by limit Id.
                    LimitViewModel limitViewModel = viewModels.FirstOrDefault(l => l.Model.Id == trace.Id);
                    foreach (var limit in trace.Limits)
                    {
                        var traceLimit = new TraceLimit();
                        traceLimit.Trace = trace;
                        traceLimit.Limit = limit;
                        var limitVm = limitViewModel.LimitVms.FirstOrDefault(l => l.Id == limit.Id);
                        // Cloning leaves the stored limit untouched while the copy takes the
                        // view-model values. Callers can then compare the model in Limit with the
                        // on-screen state in ViewModel.
                        traceLimit.ViewModel = limit.Clone();
                        traceLimit.ViewModel.WatchTrace = limitVm.WatchTrace;
                        traceLimit.ViewModel.WatchX = limitVm.WatchX;
                        traceLimit.ViewModel.CheckOutOfRange = limitVm.CheckOutOfRange;
                        traceLimit.ViewModel.Enabled = limitVm.Enabled;
                        traceLimit.ViewModel.ContactBleed = limitVm.ContactBleed;
                        traceLimit.ViewModel.ContactMixing = limitVm.ContactMixing;
                        traceLimit.ViewModel.SignificantXValue = limitVm.SignificantXValue;
                        traceLimit.ViewModel.LowPower = limitVm.LowPower;
                        traceLimit.ViewModel.HighPower = limitVm.HighPower;
                        traceLimit.ViewModel.TvLimBeg = limitVm.TvLimBeg;
                        traceLimit.ViewModel.TvLimEnd = limitVm.TvLimEnd;
                        traceLimit.ViewModel.ForceSopLimits = limitVm.ForceSopLimits;

                        traceLimits.Add(traceLimit);
                    }
                }
                return traceLimits;
            });
        }

        /// <summary>
        /// Runs the command for the calibration type selected in m_currentCalibration on a worker
        /// task and returns once Execute has been called. The outcome of the run is reported later
        /// through the OnCalVm handlers. A missing selection throws CalibrationException inside the
        /// task, and the await rethrows it. An unsupported type, or a command that refuses to run,
        /// sets errorMessage, and CalibrationException is raised after the task completes.
        /// </summary>
        protected override async Task<CalibrationResult> Calibrate(string sweepName)
        {
            // Collected inside the worker task and checked after the await, so the exception is
            // raised on the awaiting side.
            string errorMessage = null;

            await Task.Run(() =>
            {
                if (m_currentCalibration == null)
                {
                    throw new CalibrationException("No calibration selected.");
                }
                else
                {
                    object calibrateCommand = null;
                    object useDefaults = null;
                    // Each branch hooks the same four handlers onto one calibration view model and
                    // picks its command and argument. OSL passes the OslStandard parsed from
                    // sweepName, or null when the name does not parse; BANDWIDTH and TRANSOMETER
                    // pass true; DTP passes null. A type with no branch leaves calibrateCommand
                    // null.
                    switch (m_currentCalibration.Type.Value)
                    {
                        case CalibrationType.OSL:
                            m_calibrationVm.OslCalibrationViewModel.PropertyChanged += OnCalVmPropertyChanged;
                            m_calibrationVm.OslCalibrationViewModel.CalibrationSucceeded += OnCalVmCalibrationSucceeded;
                            m_calibrationVm.OslCalibrationViewModel.CalibrationFailed += OnCalVmCalibrationFailed;
                            m_calibrationVm.OslCalibrationViewModel.CalibrationCancelled += OnCalVmCalibrationCancelled;
                            calibrateCommand = m_calibrationVm.OslCalibrationViewModel.CalibrateCommand;
                            Gardezo.Platform.Calibration.OslStandard oslStandard;
                            // Enum.TryParse accepts an OslStandard member name, case-sensitively,
                            // or a numeric string. Any other text leaves useDefaults null.
                            if (Enum.TryParse(sweepName, out oslStandard))
                            {
                                useDefaults = oslStandard;
                            }
                            break;

                        case CalibrationType.BANDWIDTH:
                            m_calibrationVm.BandwidthCalibrationViewModel.PropertyChanged += OnCalVmPropertyChanged;
                            m_calibrationVm.BandwidthCalibrationViewModel.CalibrationSucceeded += OnCalVmCalibrationSucceeded;
                            m_calibrationVm.BandwidthCalibrationViewModel.CalibrationFailed += OnCalVmCalibrationFailed;
                            m_calibrationVm.BandwidthCalibrationViewModel.CalibrationCancelled += OnCalVmCalibrationCancelled;
                            calibrateCommand = m_calibrationVm.BandwidthCalibrationViewModel.CalibrateCommand;
                            useDefaults = true;
                            break;

                        case CalibrationType.DTP:
                            m_calibrationVm.DTPCalibrationViewModel.PropertyChanged += OnCalVmPropertyChanged;
                            m_calibrationVm.DTPCalibrationViewModel.CalibrationSucceeded += OnCalVmCalibrationSucceeded;
                            m_calibrationVm.DTPCalibrationViewModel.CalibrationFailed += OnCalVmCalibrationFailed;
                            m_calibrationVm.DTPCalibrationViewModel.CalibrationCancelled += OnCalVmCalibrationCancelled;
                            calibrateCommand = m_calibrationVm.DTPCalibrationViewModel.CalibrateCommand;
                            break;

                        case CalibrationType.TRANSOMETER:
                            m_calibrationVm.TransometerCalibrationViewModel.PropertyChanged += OnCalVmPropertyChanged;
                            m_calibrationVm.TransometerCalibrationViewModel.CalibrationSucceeded += OnCalVmCalibrationSucceeded;
                            m_calibrationVm.TransometerCalibrationViewModel.CalibrationFailed += OnCalVmCalibrationFailed;
                            m_calibrationVm.TransometerCalibrationViewModel.CalibrationCancelled += OnCalVmCalibrationCancelled;
                            calibrateCommand = m_calibrationVm.TransometerCalibrationViewModel.CalibrateCommand;
                            useDefaults = true;
                            break;
                    }
                    // The command's concrete type is not known here, so it is tried as a plain
                    // RelayCommand, then as RelayCommand<bool>, then as RelayCommand<OslStandard>.
                    // A failed cast yields null and the == true test moves on to the next form.
                    // Execute runs only for the first form whose CanExecute accepts useDefaults;
                    // if none accepts it, the device-state message is recorded.
                    if (calibrateCommand == null)
                    {
                        errorMessage = "Unsupported calibration type.";
                    }
                    else if ((calibrateCommand as GalaSoft.MvvmLight.Command.RelayCommand)?.CanExecute(useDefaults) == true)
                    {
                        (calibrateCommand as GalaSoft.MvvmLight.Command.RelayCommand)?.Execute(useDefaults);
                    }
                    else if ((calibrateCommand as GalaSoft.MvvmLight.Command.RelayCommand<bool>)?.CanExecute(useDefaults) == true)
                    {
                        (calibrateCommand as GalaSoft.MvvmLight.Command.RelayCommand<bool>)?.Execute(useDefaults);
                    }
                    else if ((calibrateCommand as GalaSoft.MvvmLight.Command.RelayCommand<Gardezo.Platform.Calibration.OslStandard>)?.CanExecute(useDefaults) == true)
                    {
                        (calibrateCommand as GalaSoft.MvvmLight.Command.RelayCommand<Gardezo.Platform.Calibration.OslStandard>)?.Execute(useDefaults);
                    }
                    else
                    {
                        errorMessage = "Operation is not valid due to the current state of the device.";
                    }
                }
            });

            // Checked only after the worker finishes. If errorMessage is still null, the empty
            // CalibrationResult means the command was started, not that calibration has completed.
            if (errorMessage != null)
                throw new CalibrationException(errorMessage);

            return new CalibrationResult();
        }

        /// <summary>
        /// Moves the marker with the request's Id onto the requested trace and set point. It then
        /// reads the marker model, set point, X and Ys back from the view model, so any values the
        /// view model derives on assignment appear in the result.
        /// </summary>
        protected override Task<MarkerResult> SetMarker(Marker marker)
        {
            return Task.Factory.StartNew(() =>
            {
                var vm = m_markerVm.Traces.SelectMany(t => t.MarkerVms).FirstOrDefault(m => m.Model.Id == marker.Id);

                vm.Trace = marker.Trace.Id;
                vm.SetPoint = marker.SetPoint;

                var result = new MarkerResult();
                result.Marker = vm.Model;
                result.SetPoint = vm.SetPoint;
                result.X = vm.X;
                result.Ys = vm.Ys;

                return result;
            });
        }

        /// <summary>
        /// Moves the requested markers onto their traces, runs the marker view model's auto command
        /// over them, and returns one result per marker. It is created LongRunning because it may
        /// block while polling the command, which keeps that wait off the shared thread pool.
        /// </summary>
        protected override Task<AutoMarkerResult> AutoMarker(Marker[] markers)
        {
            return Task.Factory.StartNew(() =>
            {
                // Get a snapshot of the previous state of the markers, so we can tell what has changed.
                List<string> currentMarkers = new List<string>();
                List<string> oldTraceIds = new List<string>();
                List<string> oldMathStrings = new List<string>();

                // The snapshot lists are filled by index in step with markers, so oldTraceIds[i]
                // and oldMathStrings[i] describe the trace markers[i] was on before the run. If a
                // marker model's Trace value matches no trace view model's name, both entries get
                // null.
                for (int i = 0; i < markers.Length; i++)
                {
                    var marker = m_markerVm.Traces.SelectMany(t => t.MarkerVms).FirstOrDefault(m => m.Model.Id == markers[i].Id);

                    currentMarkers.Add(marker.FullText);

                    var trace = m_traces.FirstOrDefault(t => t.Model.Name == marker.Model.Trace);
                    if (trace is null)
                    {
                        oldTraceIds.Add(null);
                        oldMathStrings.Add(null);
                    }
                    else
                    {
                        oldTraceIds.Add(trace.Model.Id);
                        oldMathStrings.Add(trace.Model.Math);
                    }
                }

                // ExecuteAutoCommand is reached by reflection on the view model's runtime type, so
                // renaming that property breaks this lookup at run time rather than at compile
                // time.
                var autoMarkerProperty = m_markerVm.GetType().GetProperty("ExecuteAutoCommand");

                // Waits in 100 ms steps for an auto run already in progress to end before the
                // markers are reassigned and a new run starts. This blocks the worker thread for
                // as long as the earlier run lasts.
                while ((autoMarkerProperty.GetValue(m_markerVm) as CancellableCommand).IsRunning)
                    Thread.Sleep(100);

                // Setting Trace on each marker view model selects the traces the auto command then
                // works on.
                for (int t = 0; t < markers.Length; t++)
                {
                    var marker = markers[t];

                    m_markerVm.Traces.SelectMany(vm => vm.MarkerVms).FirstOrDefault(m => m.Model.Id == marker.Id)
                        .Trace = marker.Trace.Id;
                }

                // Auto marker with all applicable traces
                (autoMarkerProperty.GetValue(m_markerVm) as CancellableCommand).Start(null);

                // Each result keeps the caller's own Marker object, so the trace remapping below
                // also changes the marker that was passed in.
                var result = new AutoMarkerResult();

                for (int i = 0; i < markers.Length; i++)
                {
                    MarkerResult markerResult = new MarkerResult();

                    //give it our original marker
                    markerResult.Marker = markers[i];

                    TraceViewModel traceVm = m_traces.FirstOrDefault(t => t.Model.Id == markers[i].Trace.Id);

                    //if this is a new trace, set the new id
                    if (traceVm != null && traceVm.Model.Name != null && oldTraceIds[i] != null && traceVm.Model.Name != m_traces.FirstOrDefault(t => t.Model.Id == oldTraceIds[i])?.Model.Name)
                    {
                        var match = m_tests.Values.SelectMany(t => t.TestDefinition.Traces.Where(r => r.Name == traceVm.Model.Name && r.Math == oldMathStrings[i])).FirstOrDefault();
                        if (match != null)
                        {
                            markerResult.Marker.Trace = match.Id;
                        }
                    }

                    // Set point, X and Ys are read from the marker view model after the auto run.
                    // When the requested trace Id has no view model, these stay at their defaults.
                    if (traceVm != null)
                    {
                        var markerVm = m_markerVm.Traces.SelectMany(t => t.MarkerVms).FirstOrDefault(m => m.Model.Id == markers[i].Id);
                        markerResult.SetPoint = markerVm.SetPoint;
                        markerResult.X = markerVm.X;
                        markerResult.Ys = markerVm.Ys;
                    }

                    result.Markers.Add(markerResult);
                }

                return result;
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Reports the power of the named port only when its view model is an NbIotPortViewModel.
        /// Any other port type, or a name that matches no port, returns the name with a null Power.
        /// </summary>
        protected override Task<PortConfiguration> GetPort(string port)
        {
            return Task.Factory.StartNew(() =>
            {
                var vm = m_ports.FirstOrDefault(p => (p.Model as PortModel).Name == port);

                var config = new PortConfiguration();

                config.Port = port;

                var portVm = vm as NbIotPortViewModel;
                if (portVm != null)
                    config.Power = portVm.PortPower;
                else
                    config.Power = null;

                return config;
            });
        }

        /// <summary>
        /// If m_traces knows the Id, that trace is renamed, and its math expression is replaced
        /// only when it is a math trace. An unknown Id falls back to the first test definition
        /// trace with the same name and math, and that definition's view model is used unchanged.
        /// If neither lookup succeeds, the task's result is null.
        /// </summary>
        protected override Task<TraceInfo> SetTrace(Trace trace)
        {
            return Task.Factory.StartNew(() =>
            {
                var traceVm = m_traces.FirstOrDefault(t => t.Model.Id == trace.Id);

                if (traceVm != null)
                {
                    traceVm.Model.Name = trace.Name;
                    if (traceVm.Model.IsMath)
                        traceVm.Model.Math = trace.TraceMath;
                }
                else
                {
                    var math = m_tests.Values.SelectMany(t => t.TestDefinition.Traces.Where(m => m.Name == trace.Name && m.Math == trace.TraceMath)).FirstOrDefault();

                    if (math != null)
                        traceVm = m_traces.FirstOrDefault(t => t.Model.Id == math.Id);
                    if (traceVm == null)
                        return null;
                }

                var result = new TraceInfo();

                // The trace definition comes from the first test in m_tests whose GetTrace
                // recognizes the view model's model. The Y values, ranges and vertical scale come
                // straight from that model.
                result.Trace = m_tests.Values.Select(t => t.GetTrace(traceVm.Model)).FirstOrDefault(t => t != null);

                result.Y = traceVm.Model.Y;
                result.Y2 = traceVm.Model.Y2;
                result.Y3 = traceVm.Model.Y3;
                result.YRange = traceVm.Model.YRange;
                result.YRange2 = traceVm.Model.YRange2;
                result.YRange3 = traceVm.Model.YRange3;
                result.VerticalScale = traceVm.Model.VerticalScale;

                return result;
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Publishes the matching trace view model on the ActiveTrace subject synchronously, before
        /// the returned task is created, so subscribers see the change by the time the call
        /// returns. An unknown Id publishes null, and the task itself does no work.
        /// </summary>
        protected override Task SetActiveTrace(Trace trace)
        {
            BehaviorSubject<TraceViewModel> activeSubject = ((IRxPropertyService)DataModel.Instance).ActiveTrace;

            activeSubject.OnNext(m_traces.FirstOrDefault(t => t.Model.Id == trace.Id));

            return Task.Factory.StartNew(() =>
            {

            });
        }

        /// <summary>
        /// Finds the stimulus plot's x and y axes that carry the given trace and applies whichever
        /// ranges are non-null. It returns the ranges read back from the axes afterwards. A null
        /// range leaves that axis and its result field untouched.
        /// </summary>
        protected override Task<ZoomResult> SetZoom(ZoomRange xRange, ZoomRange yRange, Trace trace)
        {
            return Task.Factory.StartNew(() =>
            {
                var xAxis = m_transLogVm.StimPlotViewModel.AxisVms.FirstOrDefault(a => a.Model.IsXAxis && a.Traces.Any(t => t.Model.Id == trace.Id));
                var yAxis = m_transLogVm.StimPlotViewModel.AxisVms.FirstOrDefault(a => !a.Model.IsXAxis && a.Traces.Any(t => t.Model.Id == trace.Id));

                var result = new ZoomResult();

                if (xRange != null)
                {
                    xAxis.Start = xRange.Start;
                    xAxis.Stop = xRange.Stop;
                    // LogarithmicXTogCmd is fetched by reflection and run when its CanExecute
                    // result differs from whether the axis is currently logarithmic. For example,
                    // CanExecute returning true on a NoLog axis runs the toggle once.
                    var command = m_transLogVm.StimPlotViewModel.GetType().GetProperty("LogarithmicXTogCmd");
                    if ((command.GetValue(m_transLogVm.StimPlotViewModel) as CalibratedCommand).CanExecute(null) != (xAxis.Logarithmic != SweepLogType.NoLog))
                        (command.GetValue(m_transLogVm.StimPlotViewModel) as CalibratedCommand).Execute(null);

                    result.XRange = new ZoomRange(xAxis.Start, xAxis.Stop);
                }
                if (yRange != null)
                {
                    yAxis.Start = yRange.Start;
                    yAxis.Stop = yRange.Stop;
                    // The same reflected toggle check as for x, using LogarithmicYTogCmd and the y
                    // axis.
                    var command = m_transLogVm.StimPlotViewModel.GetType().GetProperty("LogarithmicYTogCmd");
                    if ((command.GetValue(m_transLogVm.StimPlotViewModel) as CalibratedCommand).CanExecute(null) != (yAxis.Logarithmic != SweepLogType.NoLog))
                        (command.GetValue(m_transLogVm.StimPlotViewModel) as CalibratedCommand).Execute(null);

                    result.YRange = new ZoomRange(yAxis.Start, yAxis.Stop);
                }

                return result;
            });
        }

        /// <summary>
        /// Sets the flip flag on the trace's model and returns the value read back from the model.
        /// </summary>
        protected override Task<TraceFlipResult> SetFlip(Trace trace)
        {
            return Task.Factory.StartNew(() =>
            {
                var traceVm = m_traces.FirstOrDefault(t => t.Model.Id == trace.Id);

                traceVm.Model.Flip = trace.IsFlipped;
                return new TraceFlipResult() { Flipped = traceVm.Model.Flip };
            });
        }

        /// <summary>
        /// Outside STIM_TRACE sweeps, fills in the trace definition, Y values, ranges, vertical
        /// scale and both axis zoom ranges. It throws TraceConfigurationException when no test
        /// recognizes the trace. In STIM_TRACE sweeps only X and Points are set.
        /// </summary>
        protected override Task<TraceData> GetDataTrace(string id)
        {
            return Task.Factory.StartNew(() =>
            {
                TraceData result = new TraceData();
                if(m_sweepState.SweepType != SweepType.STIM_TRACE)
                {
                    var traceVm = m_traces.FirstOrDefault(t => t.Model.Id == id);

                    var xAxis = m_transLogVm.StimPlotViewModel.AxisVms.FirstOrDefault(a => a.Model.IsXAxis && a.Traces.Any(t => t.Model.Id == id));
                    var yAxis = m_transLogVm.StimPlotViewModel.AxisVms.FirstOrDefault(a => !a.Model.IsXAxis && a.Traces.Any(t => t.Model.Id == id));

                    var trace = m_tests.Values.Select(t => t.GetTrace(traceVm.Model)).FirstOrDefault(t => t != null);
                    if (trace is null)
                    {
                        throw new TraceConfigurationException($"Trace not found in configuration.");
                    }
                    result.Trace = trace;

                    result.Y = traceVm.Model.Y;
                    result.Y2 = traceVm.Model.Y2;
                    result.Y3 = traceVm.Model.Y3;
                    result.YRange = traceVm.Model.YRange;
                    result.YRange2 = traceVm.Model.YRange2;
                    result.YRange3 = traceVm.Model.YRange3;
                    result.VerticalScale = traceVm.Model.VerticalScale;

                    result.ZoomRange = new ZoomRange(xAxis.Start, xAxis.Stop);

                    result.ZoomRangeY = new ZoomRange(yAxis.Start, yAxis.Stop);
                }
                
                // X comes from the first marker bound to this trace Id. With no such marker, X
                // keeps its default.
                var marker = m_markerVm.Traces.SelectMany(t => t.MarkerVms).FirstOrDefault(m => m.Trace == id);
                
                if (marker != null)
                {
                    result.X = marker.X;
                }

                // Points is built by appending, with no separator, the element at index 1 of each
                // item the trace view model's iterator yields for this Id.
                result.Points = m_traceVm.GetIterator(id).Aggregate(new StringBuilder(), (sb, newString) =>
                {
                    sb.Append(newString[1]);
                    return sb;
                }).ToString();

                return result;
            }, TaskCreationOptions.LongRunning);
        }

        #region Helpers

        /// <summary>
        /// For every limit on the named trace in LimitInfo, asks the LimitService to set
        /// start-of-life limits, passing force through. It then copies the model's updated start
        /// and stop values, life power levels and TvLimBeg/TvLimEnd into the limit view model
        /// matched by both Id and type. A trace Id missing from LimitInfo, or a null Limits list,
        /// does nothing.
        /// </summary>
        protected Task SetStartOfLife(string trace, bool force = false)
        {
            return Task.Factory.StartNew(() =>
            {
                LimitService limitService = (LimitService)DataModel.Instance.LimitService;

                ((IRxPropertyService)DataModel.Instance).LimitInfo.Traces.FirstOrDefault(t => t.Id == trace)?.Limits?.ForEach(
                        l => { 
                            limitService.SetStartOfLifeLimits(l.Id, trace, force);
                            var vm = m_limitVm.Traces.FirstOrDefault(t => t.Model.Id == trace);
                            var subVm = vm?.LimitVms.FirstOrDefault(v => v.Id == l.Id && v.Type == l.LimitType);

                            // A limit with no matching view model still has its model updated by
                            // the service; only the view-model copy is skipped.
                            if (subVm != null)
                            {
                                subVm.StartValue = l.StartOfLifeValue;
                                subVm.StopValue = l.StopOfLifeValue;
                                subVm.StartOfLifeHighPower = l.StartOfLifeHighPower;
                                subVm.StartOfLifeLowPower = l.StartOfLifeLowPower;
                                subVm.EndOfLifeHighPower = l.StopOfLifeHighPower;
                                subVm.EndOfLifeLowPower = l.StopOfLifeLowPower;
                                subVm.TvLimBeg = l.TvLimBeg;
                                subVm.TvLimEnd = l.TvLimEnd;
                            }

                        });
            });
        }

        /// <summary>
        /// Follows the same flow as SetStartOfLife but calls SetEndOfLifeLimits. Only the start and
        /// stop values and TvLimBeg/TvLimEnd are copied back to the view model.
        /// </summary>
        protected Task SetEndOfLife(string trace)
        {
            return Task.Factory.StartNew(() =>
            {
                LimitService limitService = (LimitService)DataModel.Instance.LimitService;

                    ((IRxPropertyService)DataModel.Instance).LimitInfo.Traces.FirstOrDefault(t => t.Id == trace)?.Limits?.ForEach(
                        l => { 
                            limitService.SetEndOfLifeLimits(l.Id, trace);
                            var vm = m_limitVm.Traces.FirstOrDefault(t => t.Model.Id == trace);
                            var subVm = vm?.LimitVms.FirstOrDefault(v => v.Id == l.Id && v.Type == l.LimitType);

                            if (subVm != null)
                            {
                                subVm.StartValue = l.StartOfLifeValue;
                                subVm.StopValue = l.StopOfLifeValue;
                                subVm.TvLimBeg = l.TvLimBeg;
                                subVm.TvLimEnd = l.TvLimEnd;
                            }

                        });
            });
        }

        /// <summary>
        /// Each of the three completion handlers detaches all four calibration handlers from the
        /// sender. Because Calibrate attaches them again on every call, this leaves one
        /// subscription per run. If the sender is not an ICalibrationFile, nothing is detached.
        /// </summary>
        protected void OnCalVmCalibrationCancelled(object sender, EventArgs e)
        {
            try
            {
                var file = sender as ICalibrationFile;

                if (file != null)
                {
                    file.PropertyChanged -= OnCalVmPropertyChanged;
                    file.CalibrationSucceeded -= OnCalVmCalibrationSucceeded;
                    file.CalibrationFailed -= OnCalVmCalibrationFailed;
                    file.CalibrationCancelled -= OnCalVmCalibrationCancelled;
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Records the exception's message in the class's errorMessage member, then detaches the
        /// same four handlers as the other completion handlers.
        /// </summary>
        protected void OnCalVmCalibrationFailed(object sender, Exception e)
        {
            try
            {
                errorMessage = e.Message;

                var file = sender as ICalibrationFile;

                if (file != null)
                {
                    file.PropertyChanged -= OnCalVmPropertyChanged;
                    file.CalibrationSucceeded -= OnCalVmCalibrationSucceeded;
                    file.CalibrationFailed -= OnCalVmCalibrationFailed;
                    file.CalibrationCancelled -= OnCalVmCalibrationCancelled;
                }
            }
            finally
            {

            }
        }

        /// <summary>
        /// Detaches all four handlers from the sender; success itself records nothing.
        /// </summary>
        protected void OnCalVmCalibrationSucceeded(object sender, EventArgs e)
        {
            try
            {
                var file = sender as ICalibrationFile;

                if (file != null)
                {
                    file.PropertyChanged -= OnCalVmPropertyChanged;
                    file.CalibrationSucceeded -= OnCalVmCalibrationSucceeded;
                    file.CalibrationFailed -= OnCalVmCalibrationFailed;
                    file.CalibrationCancelled -= OnCalVmCalibrationCancelled;
                }
            }
            finally
            {

            }
        }

        /// <summary>
        /// Mirrors the calibration view model's progress into the progress and progressText
        /// members. Entering MEASURING copies Progress and formats the step, so CalStep 2 with
        /// TotalCalSteps 5 gives "Step 2 of 5". Entering ERROR sets errorMessage to "Error". Later
        /// Progress or CalStep changes update only their own member, and other properties are
        /// ignored.
        /// </summary>
        protected void OnCalVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                var file = sender as ICalibrationFile;

                if (file != null)
                {
                    if (e.PropertyName == nameof(file.State))
                    {
                        switch (file.State)
                        {
                            case CalibrationState.MEASURING:
                                progress = file.Progress;
                                progressText = $"Step {file.CalStep} of {file.TotalCalSteps}";
                                break;
                            case CalibrationState.ERROR:
                                errorMessage = "Error";
                                break;
                        }
                    }
                    else if (e.PropertyName == nameof(file.Progress))
                    {
                        progress = file.Progress;
                    }
                    else if (e.PropertyName == nameof(file.CalStep))
                    {
                        progressText = $"Step {file.CalStep} of {file.TotalCalSteps}";
                    }
                }
            }
            finally
            {

            }
        }
        #endregion
    }
}
