/*
 * Declares the PIM device's sweeps, each returned as an observable of results, together with the
 * PimPal and calibration-data calls that sit beside them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Gardezo.IpaCommon;
using Gardezo.PimPalClient;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;
using Sweep = Gardezo.PimPalClient.Sweep;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>
    /// A device that measures PIM (an iPA): PIM sweeps, its receiver as a spectrum analyser, and
    /// PimPal calibration sweeps.
    /// </summary>
    public interface IPIM
    {
        /// <summary>
        /// Tone powers are in dBm and frequencies in kHz; the PIM threshold is optional and may be
        /// null.
        /// </summary>
        IObservable<PIMPimometerResult> PimometerSweep(bool continuous, Product product, string bandPortPairName, double rxSweepStep_kHz, Range txRange1_kHz, Range txRange2_kHz, double powerSetpoint1_dBm, double powerSetpoint2_dBm, double? pimThreshold_dBm, bool checkRl, CancellationToken cancellationToken);

        IObservable<PIMSpectrometerResult> SpectrometerSweep(bool continuous, string bandPortPairName, double rxSweepStep_kHz, CancellationToken cancellationToken);

        IObservable<PIMPimPalResult> PimPalSweep(CharacterisationConfiguration config, List<(SweepType, Sweep)> sweeps, CancellationToken cancellationToken);

        double? GetPimPalTemperature();

        void CheckConnectedPimPal();

        /// <summary>
        /// Takes the calibration dates, an optional event id and a signature together, as one
        /// update.
        /// </summary>
        void SetCalInfo(DateTime calDate, DateTime calDueDate, int? calEventId, string signature);

        CalData GetCalData();
    }
}
