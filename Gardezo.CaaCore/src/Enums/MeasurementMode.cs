namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Measurement the instrument runs.
    /// </summary>
    public enum MeasurementMode
    {
        Idle,
        FrequencySweep,
        TimeSweep,
        Transometer,
        Stimulus,
        Calibration,
        Sync,
        Load,
        SimpleSweep,
        /// <summary>The device model's name for the continuous sine-wave stimulus output.</summary>
        Sinewave = Stimulus
    }
}
