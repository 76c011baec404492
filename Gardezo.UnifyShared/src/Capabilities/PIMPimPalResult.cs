using Gardezo.PimPalClient;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>
    /// This holds tester progress and its result. All of its properties stay writable after
    /// construction.
    /// </summary>
    public class PIMPimPalResult
    {
        /// <summary>
        /// Progress can be null, for example when no percentage is reported.
        /// </summary>
        public PIMPimPalResult(double? progress, Result result, bool finished)
        {
            Result = result;
            Progress = progress;
            Finished = finished;
        }

        /// <summary>Upon finish, indicates test percentage progress from 0 to 100%</summary>
        public double? Progress { get; set; }

        /// <summary>A test result from the PimPal (upon finish, indicates whether test was successful)</summary>
        public Result Result { get; set; }

        /// <summary>True if test is finished</summary>
        public bool Finished { get; set; }
    }
}
