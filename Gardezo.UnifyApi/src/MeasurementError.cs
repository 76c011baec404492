/*
 * Wraps a single error message reported for a measurement.
 */
namespace Gardezo.UnifyApi
{
    public class MeasurementError
    {
        public string ErrorMessage { get; set; }
    }
}
