/*
 * Collects one reflectometer sweep set per calibration standard and LO injection side, then
 * combines them with a cal kit into reference-plane data for the Caa. SetupCalibrationSweepAsync
 * picks the current standard, the frequency ranges and the injection sides, and clears earlier
 * data for that standard, so it must run before Sweep. Sweep runs the sweeps in order and merges
 * each result under the current standard through Process, which also updates that standard's
 * progress. ProcessSweeps then reads all stored standards, writes the result to the device's
 * calibration file and installs it on the Caa. Save, Load and ClearCal move that data between the
 * Caa, files and streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.CaaCommon;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Range = Gardezo.Platform.Range;

namespace Gardezo.CaaCore.Calibration;

public class CaaOslCalibrator
{
    Caa m_caa;

    /// <summary>
    /// Results keyed by standard, then injection side; later ranges for the same side are appended
    /// to the first result stored for it.
    /// </summary>
    Dictionary<OslStandard, Dictionary<LoInjectionSide, CaaReflectometer.ReflectometerResult>> m_sweeps;
    OslStandard m_standard;
    List<Range> m_ranges_kHz;
    List<LoInjectionSide> m_injectionSides;

    public CaaOslCalibrator(Caa caa)
    {
        m_caa = caa;
        m_sweeps = new Dictionary<OslStandard, Dictionary<LoInjectionSide, CaaReflectometer.ReflectometerResult>>();
        SweepProgress = new Dictionary<OslStandard, double>();
        foreach (OslStandard s in Enum.GetValues(typeof(OslStandard)))
        {
            SweepProgress[s] = 0;
        }
        ProcessingProgress = 0;
    }

    public Task SetupCalibrationSweepAsync(OslStandard standard) => SetupCalibrationSweepAsync(standard, m_caa.Configuration.Reflectometer.OslCalRanges_kHz, new List<LoInjectionSide> { m_caa.Configuration.Reflectometer.LoInjectionSide }, 0);

    public async Task SetupCalibrationSweepAsync(OslStandard standard, List<Range> ranges_kHz, List<LoInjectionSide> injectionSides, int numPoints = 0)
    {
        m_standard = standard;
        // With a point count the reflectometer sets up the sweep using only the first injection
        // side, and the ranges actually used are read back from the sweeper; otherwise the
        // requested ranges are kept as given.
        if (numPoints > 0)
        {
            await m_caa.Reflectometer.SetupMeasurementSweepAsync(false, ranges_kHz, injectionSides.First(), numPoints);
            m_ranges_kHz = m_caa.Sweeper.SweepRanges_kHz;
        }
        else
        {
            m_ranges_kHz = ranges_kHz;
        }
        m_injectionSides = injectionSides;
        // Discards earlier data for this standard so that sweeping it again replaces rather than
        // extends it.
        ClearSweep(standard);
    }

    /// <summary>
    /// The outer loop is over injection sides and the inner one over ranges, and Concat subscribes
    /// to one sweep at a time, so two sides and three ranges give six sequential sweeps.
    /// </summary>
    public IObservable<CalibrationProgressEventArgs> Sweep(CancellationToken cancellationToken) =>
        m_injectionSides.SelectMany(injectionSide => m_ranges_kHz, (injectionSide, range_kHz) => m_caa.Reflectometer.Sweep(false, new List<Range> { range_kHz }, injectionSide, cancellationToken))
            .Concat()
            .Select(data => Process(data));

    CalibrationProgressEventArgs Process(CaaReflectometer.ReflectometerResult result)
    {
        // Results always go to the standard chosen by the last setup call.
        if (m_sweeps.TryGetValue(m_standard, out var stdSweep))
        {
            if (stdSweep.TryGetValue(result.LOInjectionSide, out var sweep))
            {
                sweep.Append(result);
            }
            else
            {
                stdSweep.Add(result.LOInjectionSide, result);
            }
        }
        else
        {
            m_sweeps.Add(m_standard, new Dictionary<LoInjectionSide, CaaReflectometer.ReflectometerResult>
            {
                [result.LOInjectionSide] = result,
            });
        }

        // With ranges 100–200 and 300–500 kHz the total runs from 100 to 500, and a side whose
        // last stored frequency is 300 contributes (300 − 100) / Span; the sum over sides is then
        // divided by the number of sides, so one side at 0.5 and one without data gives 0.25.
        var total = new Range(
            m_ranges_kHz.Select(x => x.Start).Min(),
            m_ranges_kHz.Select(x => x.End).Max()
        );
        double progress = 0;
        foreach (var injectionSide in m_injectionSides)
        {
            if (m_sweeps[m_standard].TryGetValue(injectionSide, out var sweep))
            {
                var freq = sweep.Results.Keys.LastOrDefault();
                // A zero-width total counts any side that has data as complete.
                progress += total.Span > 0 ? (freq - total.Start) / total.Span : 1;
            }
        }
        SweepProgress[m_standard] = progress / m_injectionSides.Count;

        return new CalibrationProgressEventArgs(m_standard, SweepProgress[m_standard]);
    }

    /// <summary>
    /// The standard's SweepProgress entry is kept and set to zero, not removed.
    /// </summary>
    public void ClearSweep(OslStandard s)
    {
        m_sweeps.Remove(s);
        SweepProgress[s] = 0;
    }

    void ClearProcessingProgress()
    {
        if (ProcessingProgress != 0)
        {
            ProcessingProgress = 0;
        }
    }

    public void Reset()
    {
        lock (m_sweeps)
        {
            // Keys are copied first because ClearSweep removes entries from the dictionary being
            // walked.
            var stds = m_sweeps.Keys.ToList();
            foreach (var s in stds)
            {
                ClearSweep(s);
            }
            ClearProcessingProgress();
        }
    }

    public Dictionary<OslStandard, double> SweepProgress { get; }
    /// <summary>
    /// Averages only over standards that currently have data; with none stored this is 0.0 / 0,
    /// which is NaN.
    /// </summary>
    public double TotalSweepProgress
    {
        get
        {
            double sum = 0;
            foreach (var std in m_sweeps.Keys)
            {
                sum += SweepProgress[std];
            }
            return sum / m_sweeps.Count;
        }
    }

    public double ProcessingProgress { get; private set; }
    public IObservable<CalibrationProgressEventArgs> ProcessSweeps(ICalKit<OslStandard> calKit, CancellationToken cancellationToken)
    {
        // Each subscription starts the work on the thread pool; the returned empty disposable
        // means unsubscribing does not stop it, only the token does.
        return Observable.Create<CalibrationProgressEventArgs>(
            obs =>
            {
                Task.Run(() =>
                {
                    try
                    {
                        var newData = new CaaReferencePlaneData();
                        // Frequencies come from the first stored standard and side; every stored
                        // standard and side needs a result at each of them, or the lookup throws
                        // and is reported through OnError after the reference plane is cleared.
                        var frequencies_kHz = m_sweeps.First().Value.First().Value.Results.Keys.ToList();
                        var numPoints = frequencies_kHz.Count;
                        for (int inj = 0; inj < m_injectionSides.Count; ++inj)
                        {
                            var injectionSide = m_injectionSides[inj];
                            var loadData = new Dictionary<OslStandard, ComplexNumber>();
                            var measuredData = new Dictionary<OslStandard, ComplexNumber>();
                            var percent = 0;
                            for (int index = 0; index < numPoints; ++index)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    // Cancelling ends without OnCompleted or OnError and leaves
                                    // the current reference plane untouched.
                                    return;
                                }
                                var freq = frequencies_kHz[index];
                                foreach (var std in m_sweeps.Keys)
                                {
                                    loadData[std] = calKit.GetReflectionCoefficient(std, freq);
                                    measuredData[std] = m_sweeps[std][injectionSide].Results[freq];
                                }
                                newData.AddPoint(freq, loadData, measuredData, injectionSide);
                                // Overall fraction across sides: with 2 sides and 100 points, side
                                // 1 at index 49 gives (100 + 49 + 1) / 100 / 2 = 0.75.
                                ProcessingProgress = (double)(inj * numPoints + index + 1) / numPoints / m_injectionSides.Count;
                                var threshold = (int)(ProcessingProgress * 100);
                                // An event is raised only when the whole percent changes, limiting
                                // events to about one per percent.
                                if (percent != threshold)
                                {
                                    percent = threshold;
                                    obs.OnNext(new(ProcessingProgress));
                                }
                            }
                        }
                        newData.CalDate = DateTime.UtcNow;
                        newData.Temperature_C = m_caa.Info.ControlBoardTemp_C.Value;
                        // The new data is written to the device's own file before it becomes the
                        // active reference plane.
                        newData.Write(GetFileName(m_caa));
                        m_caa.ReferencePlane = newData;
                    }
                    catch (Exception e)
                    {
                        m_caa.ReferencePlane.Clear();
                        obs.OnError(e);
                        return;
                    }
                    obs.OnCompleted();
                });
                return Disposable.Empty;
            }
        );
    }

    public bool Save(string fileName)
    {
        // A blank name writes nothing and returns false.
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            m_caa.ReferencePlane.Write(fileName);
            return true;
        }
        return false;
    }

    public void Save(Stream stream)
    {
        m_caa.ReferencePlane.Write(stream);
    }

    public bool Load(string fileName)
    {
        if (!string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName))
        {
            m_caa.ReferencePlane.Clear();
            m_caa.ReferencePlane.Read(fileName);
            // A loaded calibration is also copied to the device's own file so it replaces the
            // stored one.
            m_caa.ReferencePlane.Write(GetFileName(m_caa));
            return true;
        }
        return false;
    }

    public void Load(Stream stream)
    {
        m_caa.ReferencePlane.Clear();
        m_caa.ReferencePlane.Read(stream);
        m_caa.ReferencePlane.Write(GetFileName(m_caa));
    }

    public static string GetFileName(Caa caa)
    {
        // One file per device, named by its identifier with an ".osl" extension in the calibration
        // folder.
        return Path.Combine(CaaResources.CALIBRATION_PATH, caa.Identifier + ".osl");
    }

    public void ClearCal()
    {
        m_caa.ReferencePlane.Clear();
        if (File.Exists(GetFileName(m_caa)))
        {
            File.Delete(GetFileName(m_caa));
        }
    }

    public string CaaIdentifier => m_caa.Identifier;

    public class CalibrationProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Holds a standard for sweep progress and null for processing progress.
        /// </summary>
        OslStandard? m_sweepStandard;

        public CalibrationProgressEventArgs(OslStandard standard, double sweepProgress)
        {
            Progress = sweepProgress;
            m_sweepStandard = standard;
        }
        public CalibrationProgressEventArgs(double processingProgress)
        {
            Progress = processingProgress;
            m_sweepStandard = null;
        }
        public double Progress { get; }
        public bool Sweeping => m_sweepStandard.HasValue;
        public bool Processing => !m_sweepStandard.HasValue;
        public OslStandard SweepStandard
        {
            get
            {
                // Processing events have no standard, so reading it then throws.
                if(!Sweeping) throw new InvalidOperationException("Not sweeping. Check 'Sweeping' first.");
                return m_sweepStandard.Value;
            }
        }
    }
}
