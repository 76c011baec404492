using System;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCore.Transceiver
{
    /// <summary>
    /// Values are ordered by severity, so the greatest level can be found by comparing the numbers;
    /// for example Error (6) is greater than Warning (2).
    /// </summary>
    public enum AlarmLevel
    {
        // Do not change the order of these enumerations as it is used to determine the "greatest" level.
        None = 0,
        Info = 1,
        Warning = 2,
        Invalid = 4,
        Error = 6,
        Critical = 10,
        Major = 8,
    }

    public enum AlarmType
    {
        Firmware,
        Tx,
        Rx,
        Synth,
    }

    public interface ISweeper
    {
        /// <summary>
        /// Fired each time a sweep is completed and the <see cref="ISweeper"/> wishes to convey the resulting <see cref="Sweep"/>.
        /// </summary>
        event EventHandler<SweepEventArgs> Result;
        
        event EventHandler<DtpSweepEventArgs> DtpResult;

        event EventHandler<DtpCalibrationEventArgs> DtpCalibrationResult;

        /// <summary>
        /// Fired when a single measurement has been completed and the <see cref="ISweeper"/> wishes to convey the resulting <see cref="Measurement"/>.
        /// </summary>
        event EventHandler<EventArgs<Measurement>> MeasurementChanged;

        /// <summary>
        /// True while the sweeper is running.
        /// </summary>
        bool Running { get; }

        /// <summary>
        /// The number of sweeps that the Sweeper has performed since it was started.
        /// </summary>
        int SweepNumber { get; }

        /// <summary>
        /// Path to the log file for the last sweep.
        /// </summary>
        string LogFileName { get; }

        DtpCalibration DtpCalibration { get; }

        /// <summary>
        /// Its results arrive through DtpCalibrationResult.
        /// </summary>
        void StartDtpCalibration(DtpSweep dtpSweep);

        /// <summary>
        /// Starts a sweep and returns immediately.
        /// </summary>
        void StartSweep(Sweep sweep);

        /// <summary>
        /// Stop a running sweep.
        /// </summary>
        /// <param name="checkAlarms">If true, StopSweep will test for alarms in the TestSet <see cref="ISweeper"/> provider before turning off the transmitter. This may take some time as the active module in the instrument under test must be queried.</param>
        /// <param name="legacyBehaviour">If true, the stop is only requested and the call returns at once, without waiting for the sweep to end or for alarms.</param>
        void StopSweep(bool checkAlarms = false, bool legacyBehaviour = false);
    }
}
