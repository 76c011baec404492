/*
 * Lets a remote API connection select tests and traces, start and stop a measurement, and receive
 * results as they arrive. StartMeasurement resets the per-trace time counters and previous-data
 * snapshots, records which traces are running and subscribes to their property changes.
 * OnTraceModelPropertyChanged then sends incremental results whenever a trace's display data
 * changes. When the mode reports success or failure, the handlers send full results, unsubscribe
 * each running trace, clear m_runningTraces and raise a success, cancellation, return-loss or
 * error notification. Changes to UI state run on the main thread dispatcher, and the API call
 * blocks until they are applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.UnifyApi;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using Limit = Gardezo.UnifyApi.Limit;

namespace Gardezo.UnifyShared.Api;

public partial class UnifyApiServer : Server
{
    /// <summary>
    /// Matches an API limit to one of a trace's limit view models. An Id decides alone. Otherwise a
    /// Name selects limits by label, then narrows them by measurement type, then type, then Y value
    /// with unit, returning as soon as exactly one remains. With neither Id nor Name, all four of
    /// type, measurement type, Y and Y unit must be set, and the first full match is returned.
    /// Example: three limits labelled "Max", two of the requested measurement type, one of those of
    /// the requested type, so that one is returned.
    /// </summary>
    private LimitViewModel FindMatchingLimit(Limit limit, TraceViewModel traceViewModel)
    {
        if (!string.IsNullOrEmpty(limit.Id))
        {
            return traceViewModel.Limits.FirstOrDefault(l => l.Model.Id == limit.Id);
        }
        else if (!string.IsNullOrEmpty(limit.Name))
        {
            var limits = traceViewModel.Limits.Where(l => l.Model.Label == limit.Name).ToList();
            if (limits.Count == 1)
            {
                return limits[0];
            }
            if (limits.Count > 1)
            {
                if (limit.MeasurementType.HasValue)
                {
                    limits = limits.Where(l => l.MeasurementType.ToUnifyApi() == limit.MeasurementType.Value).ToList();
                    if (limits.Count == 1)
                    {
                        return limits[0];
                    }
                }
                // Filters are cumulative, each working on the survivors of the previous one. A
                // filter that leaves no candidates makes the later checks fail, so the method
                // returns null, as it does when several still remain.
                if (limits.Count > 1 && limit.Type.HasValue)
                {
                    limits = limits.Where(l => l.Type.ToUnifyApi() == limit.Type.Value).ToList();
                    if (limits.Count == 1)
                    {
                        return limits[0];
                    }
                }
                if (limits.Count > 1 && limit.Y.HasValue && limit.YUnit.HasValue)
                {
                    limits = limits.Where(l => l.YUnit.ToUnifyApi() == limit.YUnit.Value && l.Y == limit.Y.Value).ToList();
                    if (limits.Count == 1)
                    {
                        return limits[0];
                    }
                }
            }
        }
        else if (limit.Type.HasValue && limit.MeasurementType.HasValue && limit.Y.HasValue && limit.YUnit.HasValue)
        {
            return traceViewModel.Limits.FirstOrDefault(l =>
                l.Type.ToUnifyApi() == limit.Type.Value &&
                l.MeasurementType.ToUnifyApi() == limit.MeasurementType.Value &&
                l.YUnit.ToUnifyApi() == limit.YUnit.Value &&
                l.Y == limit.Y.Value);
        }
        return null;
    }

    public override IList<string> GetAllTags(string connectionId)
    {
        return m_userState.Tagset.ToList();
    }

    public override void ClearAllTags(string connectionId)
    {
        m_userState.ClearTagset();
    }

    public override void SetSelectedTest(string connectionId, string testId)
    {
        // Tests are found among the navigation shortcuts by their mode id; a shortcut without a
        // mode is skipped by the null-conditional.
        var page = AppResources.NavigationViewModel.TestPageShortcuts.FirstOrDefault(p => p.Mode?.Id == testId);
        if (page == null)
        {
            throw new Exception($"The test with id {testId} does not exist.");
        }
        // The selection is changed on the main thread, and Wait blocks the API call until it has
        // been applied.
        AppResources.MainThreadDispatcher.Invoke(() => AppResources.NavigationViewModel.SelectedTestPage = page).Wait();
    }

    public override string GetSelectedTest(string connectionId)
    {
        // Returns null when no mode is selected or the mode has no model.
        return m_selectedMode?.Model?.Id;
    }

    public override void SetSelectedTrace(string connectionId, string traceId)
    {
        (var page, var mode, var channel, var trace) = GetViewModels(traceId);
        // In one dispatched action, the page is sent through the messenger first, then the channel
        // is selected on the mode and the trace on the channel; the call waits for this to finish.
        AppResources.MainThreadDispatcher.Invoke(() =>
        {
            Messenger.Default.Send(page);
            mode.SelectedChannel = channel;
            channel.SelectedTrace = trace;
        }).Wait();
    }

    public override string GetSelectedTrace(string connectionId)
    {
        return m_selectedMode?.SelectedChannel?.SelectedTrace?.Model?.Id;
    }

    public override void StartMeasurement(string connectionId, bool testReturnLoss)
    {
        if (m_selectedMode == null)
        {
            throw new Exception("No test selected.");
        }
        if (!m_selectedMode.Model.CanStart)
        {
            throw new Exception("The selected test cant be started.");
        }
        // Time-mode point indices restart at zero and previous snapshots are dropped, so the first
        // update of a swept trace reports all of its points.
        m_timeIndex.Init(0);
        m_previousData.Init(null);
        // With an all-traces trigger, every trace of the selected channel is followed; otherwise
        // only the selected trace is.
        var allTracesRunning = m_selectedMode.Model.Trigger == Trigger.AllContinuous || m_selectedMode.Model.Trigger == Trigger.AllSingle;
        m_runningTraces = allTracesRunning ? m_selectedMode.SelectedChannel.Traces.ToList() : new List<TraceViewModel>{m_selectedMode.SelectedChannel.SelectedTrace};
        foreach (var t in m_runningTraces)
        {
            // Subscribed before Start is called; the success and failure handlers remove these
            // subscriptions.
            t.Model.PropertyChanged += OnTraceModelPropertyChanged;
        }
        m_selectedMode.Model.Start(testReturnLoss);
    }

    public override void StopMeasurement(string connectionId)
    {
        // Blocks until the stop task completes, and does nothing when no test is selected.
        m_selectedMode?.Model.Stop().GetAwaiter().GetResult();
    }

    private void OnModeModelMeasurementSucceeded(object sender, EventArgs e)
    {
        // m_runningTraces is cleared below, so a completion arriving with no running measurement
        // does nothing.
        if (m_runningTraces != null)
        {
            foreach (var t in m_runningTraces)
            {
                if (t?.Model != null)
                {
                    FireMeasurementFullResults(t.Model);
                    t.Model.PropertyChanged -= OnTraceModelPropertyChanged;
                }
            }
            m_runningTraces = null;
            OnMeasurementSuccess();
        }
    }

    private void OnModeModelMeasurementFailed(object sender, Exception e)
    {
        if (m_runningTraces != null)
        {
            foreach (var t in m_runningTraces)
            {
                if (t?.Model != null)
                {
                    // A failed return-loss check sends no full results; other failures still send
                    // whatever display data the trace holds.
                    if (!(e is RlCheckFailedException))
                    {
                        FireMeasurementFullResults(t.Model);
                    }
                    t.Model.PropertyChanged -= OnTraceModelPropertyChanged;
                }
            }
            m_runningTraces = null;
            if (e is RlCheckFailedException)
            {
                OnMeasurementReturnLossTestFailed();
            }
            else if (e is SweepInterruptedException)
            {
                // An interruption caused by calibration parameters is reported as an error
                // carrying the exception message; any other interruption counts as a cancellation.
                if ((e as SweepInterruptedException).Interruption == Interruption.CalibrationParams)
                {
                    OnMeasurementError(new MeasurementError { ErrorMessage = e.Message });
                }
                else
                {
                    OnMeasurementCancelled();
                }
            }
            else
            {
                OnMeasurementError(new MeasurementError { ErrorMessage = e.Message });
            }
        }
    }

    private void FireMeasurementFullResults(TraceModel t)
    {
        if (t.DisplayData != null)
        {
            // Full results number every display point by position from zero and take the real part
            // of each value as Y.
            var pts = t.DisplayData.Points.Select((p, i) => new Point { Index = i, X = p.Key, Y = p.Value.Real }).ToList();
            OnMeasurementFullResults(GetMeasurementResult(t, pts));
        }
    }

    private void OnTraceModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var t = sender as TraceModel;
        if (t != null && e.PropertyName == nameof(t.DisplayData) && t.DisplayData != null)
        {
            List<Point> pts;
            var n = t.DisplayData;
            // Time-mode traces send only NewPoints, numbered by a running per-trace counter. For
            // example, two updates of three new points give indices 0 to 2, then 3 to 5.
            if (t.TimeMode)
            {
                pts = n.NewPoints.Select(p => new Point { Index = m_timeIndex[t.Index]++, X = p.Key, Y = p.Value.Real }).ToList();
            }
            else
            {
                var o = m_previousData[t.Index];
                pts = new List<Point>();
                for (var i = 0; i < n.Points.Count; i++)
                {
                    // In swept mode a point is sent when there is no previous snapshot, when the
                    // previous snapshot is shorter, or when its key or value at that position
                    // differs. For example, if only point 4 of 10 changed, a single point with
                    // Index 4 is sent.
                    if ((o == null || o.Points.Count <= i || o.Points.Keys[i] != n.Points.Keys[i]) || o.Points.Values[i] != n.Points.Values[i])
                    {
                        pts.Add(new Point { Index = i, X = n.Points.Keys[i], Y = n.Points.Values[i].Real });
                    }
                }
                // The new snapshot is stored so that the next update is compared against it.
                m_previousData[t.Index] = n;
            }
            // An update with no changed points raises no result.
            if (pts.Count > 0)
                OnMeasurementResult(GetMeasurementResult(t, pts));
        }
    }
    
    private MeasurementResult GetMeasurementResult(TraceModel t, List<Point> points)
    {
        // YUnit is read through .Value, so DisplayData must carry a Y unit when results are built.
        return new MeasurementResult
        {
            TraceIndex = t.Index,
            Points = points,
            XUnit = t.DisplayData.XUnit.ToUnifyApi(),
            YUnit = t.DisplayData.YUnit.Value.ToUnifyApi(),
            XUnitCategory = t.DisplayData.XUnit.GetCategory().ToUnifyApi(),
            YUnitCategory = t.DisplayData.YUnit.GetCategory().ToUnifyApi(),
            Pass = t.IsLimitsPassing,
            MarkerResults = t.Markers.Select(m => m.GetMarkerResult()).ToList(),
            LimitResults = t.LimitResults.Select(l => l.ToUnifyApi()).ToList(),
        };
    }

    public override IList<TestConfigurationResult> GetTests(string connectionId)
    {
        // Builds one test configuration per stored mode from the second element of each entry.
        return m_userState.Modes.Select(m => GetTest(m.Item2)).ToList();
    }
}
