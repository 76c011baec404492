/*
 * Lifecycle states of a production measurement, carried by Result.Status.
 */
namespace Gardezo.BpimCommon.Production
{
    public enum Status
    {
        Waiting = 0,
        ShowPrompt = 1,
        Running = 2,
        Aborted = 3,
        Complete = 4,
    }
}
