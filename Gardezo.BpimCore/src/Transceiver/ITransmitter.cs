using System;
using System.Collections.Generic;
using Gardezo.IqaCore;
using Gardezo.Platform;

namespace Gardezo.BpimCore.Transceiver
{
    /// <summary>
    /// One tone transmitter of the transceiver, reached through ITransceiver.Tx. Tone on/off, bias
    /// and power setpoint are controlled separately: SetToneOn does not change the bias, and
    /// SetTargetPower sets the bias that will be used.
    /// </summary>
    public interface ITransmitter
    {

        /// <summary>
        /// Returns the current transmitter state.
        /// </summary>
        TxState State { get; }

        /// <summary>
        /// True when the tone is actually on. CommandedOnState instead reports what was requested,
        /// including low power set-to-pass.
        /// </summary>
        bool On { get; }

        /// <summary>
        /// Returns true if the transmitter is commanded on or low power on (set-to-pass). 
        /// </summary>
        bool CommandedOnState { get; }

        /// <summary>
        /// Query or set the transmitter enable state.
        /// Disabled transmitters do not produce a tone, can't be powered or biased and do not produce a spur at the receiver.
        /// </summary>
        bool Enabled { get; set; }

        /// <summary>
        /// Reads or sets the state of the high power HMC901 amplifier.
        /// </summary>
        bool HpaOn { get; set; }
        
        /// <summary>
        /// Returns if the transmitter health tone is biased. This can be either full bias, for spur avoidance or low power for set-to-pass.
        /// </summary>
        bool Biased { get; }

        /// <summary>
        /// Gets a list of modes e.g. HMC901 bias points that can be calibrated.
        /// </summary>
        List<int> CalibrationBiasModes { get; }

        /// <summary>
        /// Reads the HMC901 amplifier bias mode. -1 indicates a compound mode that calibrates e.g. for spur avoidance or low power.
        /// </summary>
        int BiasMode { get; }

        /// <summary>
        /// The target power level in dBm at the DUT.
        /// </summary>
        double DutPowerSetpoint_dBm { get; }

        /// <summary>
        /// Returns test port cable loss in dB.
        /// </summary>
        double TestPortCableLoss_dB { get; }

        /// <summary>
        /// Get or set the fundamental drive frequency.
        /// </summary>
        double Frequency_kHz { get; set; }

        /// <summary>
        /// Returns SpurAvoidanceOffset_kHz. This value may not be zero if SpurAvoidance was requested and is required to avoid a spur at the given frequency.
        /// </summary>
        double SpurAvoidanceOffset_kHz { get; }

        /// <summary>
        /// Returns the estimated RF power at the DUT in dBm from analog to digital converter readings.
        /// NaN inidcates out of range and a valid number is returned only if RtfIsLinked is true or ReadPrtfPower() has been called.
        /// </summary>
        double? DutPower_dBm { get; }

        /// <summary>
        /// Returns true if the estimated RF power at the DUT is within the PowerTolerance_dB.
        /// </summary>
        bool PowerOk { get; }

        /// <summary>
        /// Returns true if the RF health tone is on and the estimated power is OK.
        /// </summary>
        bool OnAndPowerOk { get; }

        /// <summary>
        /// Reads the temperature in degrees C, -NaN means invalid reading.
        /// </summary>
        double Temperature_degC { get; }

        /// <summary>
        /// Sets or clears the BPIM tone enable signals. Switches power up or off.
        /// Does not change the bias currents; instead use SetTargetPower() to set planned bias for spur avoidance or low power mode. 
        /// </summary>
        /// <param name="toneOn">When true the tone is switched on; when false the tone is switched off. Excludes set-to-pass and spur avoidance.</param>
        void SetToneOn(bool toneOn);
    
        /// <summary>
        /// Configures the test port target specific output power level.
        /// If low power is true a fixed power level will be output regardless.
        /// </summary>
        /// <param name="dutTargetPower_dBm">Target power level in dBm at the DUT.</param>
        /// <param name="cableLoss_dB">The expected test port cable and coupler loss in dB.</param>
        void SetTargetPower(double dutTargetPower_dBm, double cableLoss_dB = 0);

        /// <summary>
        /// Sets the frequency and applies a spur avoidance offset. Calls SetToneOn if required.
        /// </summary>
        /// <param name="frequency_kHz">The 'safe' requested frequency.</param>
        /// <param name="spurAvoidanceOffset_kHz">The spur avoidance offset for this product.</param>
        void SetFrequencyWithSpurAvoidance(double frequency_kHz, double spurAvoidanceOffset_kHz);

        /// <summary>
        /// Raised when the state of the health tone changes.
        /// </summary>
        event EventHandler<EventArgs<TxState>> StateChanged;        
    }
}
