namespace Gardezo.CaaCore.Calibration
{
    /// <summary>
    /// Marks a set of calibration data held by an analyser.
    /// </summary>
    public interface ICalibrationData
    {
    }
}
