using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using static Gardezo.RtfCore.Reflectometer;

namespace Gardezo.BpimCore.Transceiver
{
    /// <summary>
    /// Common transceiver abstraction for BPIM and NIM.
    /// Through this interface, users hardware configure the transceiver and measure 
    /// passive intermodulation (PIM) products.
    /// </summary>
    public interface ITransceiver
    {
        #region Transceiver and its subsystems 

        /// <summary>
        /// Transmitters keyed by their identifier. AvoidSpur returns offsets under the same keys,
        /// so a result can be matched back to the transmitter it applies to.
        /// </summary>
        Dictionary<TransmitterID, ITransmitter> Tx { get; }

        ISweeper Sweeper { get; }
        TransceiverConfiguration Configuration { get; }

        /// <summary>
        /// Settable so that a calibration can be swapped in at run time. The other subsystems here
        /// are exposed read-only.
        /// </summary>
        TransceiverCalibration Calibration { get; set; }

        /// <summary>
        /// Starts a return loss sweep, typically used to locate faults in a transmitter antenna feed cable.
        /// </summary>
        /// <param name="freqRange_kHz">The range of frequencies over which to sweep.</param>
        /// <param name="range_m">The range over which to sweep in terms of cable length.</param>
        /// <param name="velocityFactor">The electromagnetic velocity factor of the cable being measured.</param>
        /// <param name="calcDistance">Calculate the distance to fault using the peak finder algorithm.</param>
        /// <param name="continuous">Flag for continuous or single sweeping.</param>
        /// <param name="internalSynth">Use the internal RF synthesizer for this sweep and use the device as a good-quality
        /// generator, otherwise use an external RF source and treat the device solely as a receiver.</param>
        /// <param name="interpolatePeaks">Interpolate the main reflection peaks. This only applies if <paramref name="calcDistance"/> is true.</param>
        /// <param name="calcProny">Calculate the target distance using Prony (true) or standard Fourier (false) analysis.</param>
        void StartReturnLossSweep( Platform.Range freqRange_kHz, double range_m,
                                   double velocityFactor, bool calcDistance, bool continuous, bool internalSynth,
                                   bool interpolatePeaks, bool calcProny);

        /// <summary>
        /// Stops a return loss sweep that was started with <see cref="StartReturnLossSweep"/>.
        /// The user should always ensure that a sweep is stopped e.g. if cancel is pressed.
        /// </summary>
        void StopReturnLossSweep();

        #endregion Transceiver and its subsystems 

        #region Miscellaneous data parameters and flags

        /// <summary>
        /// Returns the instrument serial number. 
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// Returns Version of the instrument firmware. 
        /// </summary>
        string FirmwareVersion { get; }

        /// <summary>
        /// Returns true if the device is a BPIM Ace. 
        /// </summary>
        bool IsAceSupported { get; }

        /// <summary>
        /// Name of the log file that return loss sweeps are written to. LogEnabled turns that
        /// logging on or off.
        /// </summary>
        string ReturnLossLogFileName { get; }
        bool LogEnabled { get; set; }
        LevelledLogger Logger { get; }

        /// <summary>
        /// Returns a list of RTF models that are supported by this transceiver. For plain
        /// BPIM this will just be the plain BPIM as no other RTFs are supported. NIM GH2 is compatible
        /// with GH1 RTF. NIM GH3 is compatible with GH1, GH2 and GH3 RTFs.
        /// </summary>
        List<string> SupportedRtfModels { get; }

        /// <summary>
        /// Identifies the reflectometer linked to this transceiver. LinkedRangerChanged reports a
        /// change of link with a string argument.
        /// </summary>
        string LinkedRtfSerial { get; set; }
        string LinkedRtfIpAddress { get; set; }

        /// <summary>
        /// Returns the model of the linked RTF.
        /// </summary>
        string RangerModel { get; }

        /// <summary>
        /// Returns the state of the linked RTF. 
        /// </summary>
        IqaCore.Ranger.State RangerStatus { get; }

        /// <summary>
        /// Returns an instance of the Ranger.
        /// </summary>
        IqaCore.Ranger Ranger { get; }
        #endregion Miscellaneous data parameters and flags

        #region General control methods

        /// <summary>
        /// Enables or disables the RF synthesizers in the transceiver.
        /// </summary>
        void EnableSynths(bool enabled = true);

        /// <summary>
        /// Disables the RF synthesizer in the receiver leaving the transmitter synthesizers enabled.
        /// </summary>
        void EnableRxSynths(bool enabled = true);


        /// <summary>
        /// True while the connection to the instrument is open. The Closed event carries the reason
        /// when it ends.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Start and Stop bracket the session with the instrument. StopReturnLossSweep should still
        /// be called for any sweep started in between.
        /// </summary>
        void Start();

        void Stop();

        /// <summary>
        /// Powers and bias on transmitters to allow power measurements before enabling the RF tones. 
        /// </summary>
        void PowerAndBiasTransmitters();

        /// <summary>
        /// Waits for the RF tones to be switched off.
        /// </summary>
        Task WaitForTonesOff();

        /// <summary>
        /// Waits for the forward power level to be OK.
        /// </summary>
        Task WaitForPowerOk();

        /// <summary>
        /// Flag for whether forward power is being checked. It is settable so that callers can turn
        /// the check off, for example while tones are being switched.
        /// </summary>
        bool CheckingPower { get; set; }
        #endregion General control methods

        #region Frequency and power control methods

        /// <summary>
        /// Assume that we are about to measure an intermodulation product at a particular rx frequency.  Determine whether any keep out bands are situated
        /// at the product frequency.  If not, then ideally we should not need to take avoidance actions on any of the transmitters.
        /// </summary>
        bool IsSpurGenerated( double rxFreq_kHz);

        /// <summary>
        /// Same test as the single-frequency overload, but the two tone frequencies are given
        /// explicitly rather than taken from the current transmitter settings.
        /// </summary>
        bool IsSpurGenerated(double tone1Freq_kHz, double tone2Freq_kHz,double rxFreq_kHz);

        /// <summary>
        /// Configure The transmitter or transmitters to avoid spurs.  Returns a dictionary listing the amount of offset (spur avoidance) for each transmitter.
        /// The avoidance offsets are sometimes not required in which case they should all be zero (or very close to it).
        /// </summary>
        Dictionary<TransmitterID, double> AvoidSpur(double tone1Freq_kHz, double tone2Freq_kHz, Product imProduct);

        /// <summary>
        /// Gets and sets the receive frequency.  Depending on settings this may push an update to the receiver or it may just set up a cached
        /// value which will be written out to teh receiver when BeginSweep() is called.
        /// </summary>
        double ReceiverFrequency_kHz { get; set; }

        /// <summary>
        /// Gets or sets the expected receiver test port cable loss.
        /// </summary>
        double RxTestPortCableLoss_dB { get; set; }

        /// <summary>
        /// Gets or sets a flag that indicates whether fast receiver polling is enabled. When set, status polling is fast, otherwise it's normal.
        /// </summary>
        bool EnableFastRxPoll { get; set; }

        /// <summary>
        /// Receiver control example and advanced users only.
        /// Gets or sets a flag that indicates whether the attenuator control is automatically managed. When set, attenuation is adjusted as required,
        /// when cleared, the attenuation is left as configured by the user.
        /// </summary>
        bool RxAttennuatorControlEnabled { get; set; }

        /// <summary>
        /// Returns true if the interlock module is fitted.
        /// </summary>
        bool InterlockModuleFitted { get; }
        #endregion Frequency and power control methods

        #region Events

        /// <summary>
        /// RfOn reports the measured RF state, while RfCommandedOn reports what was requested. The
        /// two can differ while a tone is ramping or has been refused. This event fires on changes
        /// to RfOn.
        /// </summary>
        event EventHandler<EventArgs<bool>> RfOnChanged;
        bool RfOn { get; }
        bool RfCommandedOn { get; }
        /// <summary>
        /// Alarms lists the alarms currently active. AlarmAdded carries the full definition, but
        /// AlarmRemoved identifies the alarm only by a string.
        /// </summary>
        List<AlarmDefinition> Alarms { get; }
        event EventHandler<AlarmEventArgs> AlarmAdded;
        event EventHandler<string> AlarmRemoved;


        /// <summary>
        /// Errors raised on background work are reported through this event rather than thrown to
        /// the caller.
        /// </summary>
        event EventHandler<EventArgs<Exception>> Exception;
        event EventHandler<EventArgs<IqaCore.ClosedInfo>> Closed;

        event EventHandler<EventArgs<string>> LinkedRangerChanged;

        /// <summary>
        /// Result, progress and stop notifications for sweeps started with StartReturnLossSweep.
        /// The stop event fires for both single and continuous sweeps.
        /// </summary>
        event ResultEventHandler RangerReturnLossResult;
        event ProgressEventHandler RangerReturnLossProgress;
        event EventHandler<RtfCore.StoppedEventArgs> RangerReturnLossStopped;

        #endregion Events
        
        /// <summary>
        /// Raised when a new PIM measurement result is available.
        /// </summary>
        event EventHandler<PimUpdatedEventArgs> PimUpdated;

        
    }
}
