/*
 * Declares a sweeper that reports sweep, DTP sweep, DTP calibration and measurement data through
 * events, since its start methods return nothing. Running, SweepNumber and LogFileName expose its
 * current state.
 */
using System;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM.Transceiver
{
    #region Interfaces...

    public interface ISweeper
    {
        event EventHandler<SweepEventArgs> Result;

        event EventHandler<DTPSweepEventArgs> DTPResult;

        event EventHandler<DTPCalibrationEventArgs> DTPCalibrationResult;

        event EventHandler<Gardezo.Platform.EventArgs<Measurement>> MeasurementChanged;

        bool Running { get; }

        int SweepNumber { get; }

        string LogFileName { get; }

        DTPCalibration DtpCalibration { get; }

        /// <summary>
        /// Takes a DTP sweep description. The result is raised through DTPCalibrationResult and can
        /// be read from DtpCalibration.
        /// </summary>
        void StartDTPCalibration(DTPSweep dtpSweep);

        void StartSweep(Sweep sweep);

        void StopSweep();

    }

    #endregion

}
