/*
 * A user state model whose Calibration is cleared to null on construction.
 */
using Gardezo.Platform;

namespace Gardezo.UnifyShared.Models
{
    [Preserve(AllMembers = true)]
    public class ReportStateModel : UserStateModel
    {
        public ReportStateModel()
        {
            Calibration = null;
        }
    }
}
