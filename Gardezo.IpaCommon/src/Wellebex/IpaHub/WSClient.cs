/*
 * Enumerates the message kinds of a call, subscribe and event exchange, and the log verbosity
 * levels.
 */
namespace Wellebex.IpaHub
{
    public enum MessageTypes
    {
        Welcome,
        Call,
        CallResult,
        CallError,
        Subscribe,
        Unsubscribe,
        Event
    }

    public enum LogLevel
    {
        Off,
        Error,
        Info,
        Debug
    }
}
