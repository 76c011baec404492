/*
 * Four server states: stopped, stopping, starting and running, in that order.
 */
namespace Gardezo.BpimBackEnd
{
    public enum ServerStatus
    {
        Stopped,
        Stopping,
        Starting,
        Running
    }
}
