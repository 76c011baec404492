/*
 * LogLevel runs from Off=0 to Debug=3, and MessageTypes from Welcome=0 to Event=6.
 */
namespace Wellebex.BPIM_1
{
	public enum LogLevel {
		Off = 0, Error, Info, Debug
	}

	public enum MessageTypes {
		Welcome = 0, Call, CallResult, CallError, Subscribe, Unsubscribe, Event
	}
}
