using Gardezo.Platform;

namespace Gardezo.UtilityCommon
{
    /// <summary>
    /// Handler signature carrying exception info, a can-continue flag and detail text.
    /// </summary>
    public delegate void ExceptionEventHandler(ExceptionInfo exceptionInfo, bool canContinue, string details);
}
