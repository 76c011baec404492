namespace Gardezo.CaaCommon
{
    /// <summary>
    /// Validity of a calibration (see CaaReferencePlaneData.Validate).
    /// </summary>
    public enum CalStatus
    {
        Nonexistent,
        Empty,
        Present,
        Valid,
        CalibratingVerify,
        Invalid,
        Expired,
        Warning
    }
}
