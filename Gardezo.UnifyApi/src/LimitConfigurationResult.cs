/*
 * Reports whether a limit was accepted, with any error and warning messages and the resulting
 * limit.
 */
using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    public class LimitConfigurationResult
    {
        public bool Success { get; set; }
        public IList<string> ErrorMessages { get; set; }
        public IList<string> WarningMessages { get; set; }
        public Limit Limit { get; set; }
    }
}
