/*
 * Declares a transceiver that combines a set of transmitters and one sweeper with configuration
 * and calibration. It also covers a return-loss sweep driven through a linked RTF and ranger,
 * synth enabling, spur checks, RF state and alarms. Most outcomes reach callers through events
 * rather than return values.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using static Mirotix.IQACore.Ranger;
using Mirotix.IQACore;

using IQA = Mirotix.IQACore;

namespace Gardezo.BPIM.Transceiver
{
    using RtfCore;
    using static RtfCore.Reflectometer;

    public interface ITransceiver
    {
        /// <summary>
        /// Transmitters are keyed by TransmitterID, so each ID maps to at most one transmitter.
        /// </summary>
        Dictionary<TransmitterID, ITransmitter> Tx { get; }

        ISweeper Sweeper { get; }

        TransceiverConfiguration Configuration { get; }

        TransceiverCalibration Calibration { get; }

        /// <summary>
        /// The frequency span is given in kHz and the range in metres. The boolean flags switch
        /// individual options on or off. The method returns nothing, so callers must watch the
        /// RangerRL events.
        /// </summary>
        void StartRLSweep(Range freqRange_kHz, double range_m, double velocityFactor, bool calcDistance, bool continuous, bool internalSynth, bool interpolatePeaks, bool calcProny);

        void StopRLSweep();

        string SerialNumber { get; }
        string RLLogFileName { get; }
        bool LogEnabled { get; set; }
        Logger Logger { get; }

        List<string> SupportedRTFs { get; }
        string LinkedRTFSerial { get; set; }
        string LinkedRTFIPaddress { get; set; }
        string RangerModel { get; }
        State RangerStatus { get; }

        #region Tx/Rx synth enable activity
        /// <summary>
        /// Enables or disables the synths; EnableRxSynths covers the receive synths.
        /// </summary>
        void EnableSynths(bool enabled);

        void EnableRxSynths(bool enabled);
        #endregion

        bool IsOpen { get; }

        void Start();

        void Stop();

        void PowerAndBiasTransmitters();
        bool CheckingPower { get; set; }

        #region Spur activity

        /// <summary>
        /// Overloads that test whether a spur is generated. This one checks a receive frequency
        /// alone; the other also takes both tone frequencies, all in kHz.
        /// </summary>
        bool IsSpurGenerated(double rxFreq_kHz);
        bool IsSpurGenerated(double tone1Freq_kHz, double tone2Freq_kHz, double rxFreq_kHz);

        #endregion

        #region RF On activity

        double ReceiverFrequency_kHz { get; set; }

        double RxTestPortCableLoss_dB { get; set; }

        event EventHandler<Gardezo.Platform.EventArgs<bool>> RFOnChanged;

        /// <summary>
        /// Read-only here. RFOnChanged carries the new value as a bool.
        /// </summary>
        bool RFOn { get; }
        #endregion

        #region Alarm activity

        /// <summary>
        /// Alarms are keyed by string, so a key names at most one alarm. AlarmAdded and
        /// AlarmRemoved report changes.
        /// </summary>
        Dictionary<string, Alarm> Alarms { get; }

        event EventHandler<AlarmEventArgs> AlarmAdded;

        event EventHandler<AlarmEventArgs> AlarmRemoved;

        #endregion

        #region Events
        event EventHandler<Gardezo.Platform.EventArgs<System.Exception>> Exception;

        event EventHandler<Gardezo.Platform.EventArgs<ClosedInfo>> Closed;

        event ResultEventHandler RangerRLResult;

        event ProgressEventHandler RangerRLProgress;

        event EventHandler<StoppedEventArgs> RangerRLStopped;

        event EventHandler<Gardezo.Platform.EventArgs<double>> PimUpdated;
        #endregion
    }
}
