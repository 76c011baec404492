/*
 * Declares the sweeps a cable and antenna analyser runs, each taking a continuous flag and a
 * cancellation token and yielding its results as an observable; frequencies are in kHz.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.Platform.Plots;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>
    /// A cable and antenna analyser (iVA/iWA): reflectometer, spectrum analyser and transmission sweeps.
    /// </summary>
    public interface ICaa
    {
        /// <summary>
        /// The reflectometer sweep alone takes a list of ranges; the other two take a single range.
        /// </summary>
        IObservable<CaaReflectometerResult> ReflectometerSweep(bool continuous, List<Range> ranges_kHz, int numPoints, CancellationToken cancellationToken);

        IObservable<CaaSpectrometerResult> SpectrometerSweep(bool continuous, Range range_kHz, int numPoints, PreampMode preampMode, List<PowerMeasurement> powerMeasurements, LoInjectionSide? injectionSide, bool simpleData, bool pimFinder, CancellationToken cancellationToken);

        IObservable<CaaTransometerResult> TransometerSweep(bool continuous, Range range_kHz, IList<ICaa> rxCaas, int numPoints, CancellationToken cancellationToken);
    }
}
