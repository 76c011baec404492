/*
 * Declares what the app reads from an RTF reflectometer (its identity, calibration dates and
 * connection state, with changes raised through INotifyPropertyChanged) and the sweep and
 * calibration calls it runs, each of them streamed as an observable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>
    /// A device with an RTF reflectometer attached (an iPA with its RTF): distance-to-fault and
    /// distance-to-PIM sweeps, and the RTF's own calibration.
    /// </summary>
    public interface IRTF : INotifyPropertyChanged
    {
        string Model { get; }

        string SerialNumber { get; }

        string FirmwareVersion { get; }

        DateTime? CalDate { get; }

        DateTime? CalDueDate { get; }

        int? CalEventId { get; }

        bool Connected { get; }

        List<int> CalibrationKeys { get; }

        /// <summary>
        /// Calibration updates name the RTF by its serial number, as GetRtfCalData does.
        /// </summary>
        IObservable<RTFCalibrationUpdateResult> SetRtfCalibrationDate(DateTime calDate, DateTime calDueDate, int? calEventId, string rtfSerialNumber, CancellationToken cancellationToken);

        byte[] GetRtfCalData(string rtfSerialNumber);

        /// <summary>
        /// The range here is a distance in metres with a velocity factor, not a frequency span.
        /// </summary>
        IObservable<RTFReflectometerResult> ReflectometerSweep(bool continuous, string bandPortPairName, double range_m, double velocityFactor, bool calculateDistanceOnIpa, bool checkRl, CancellationToken cancellationToken);

        List<int> GetCalibrationKeys(RTFPimometerProps props);

        IObservable<RTFCalibrationResult> PimometerCalibrate(RTFPimometerProps props, bool checkRl, CancellationToken cancellationToken);

        IObservable<RTFPimometerResult> PimometerSweep(bool continuous, RTFPimometerProps props, bool calculateDistanceOnIpa, bool checkRl, CancellationToken cancellationToken);
    }
}
