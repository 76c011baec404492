/*
 * Defines logging verbosity levels and the numeric type codes that lead each serialized message
 * array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Wellebex.Bpim {
  public enum LogLevel {
    Off,
    Error,
    Info,
    Debug,
    Verbose,
  }

  public enum MessageTypes {
    Welcome = 0,
    Call = 1,
    CallResult = 2,
    CallError = 3,

    Subscribe = 4,
    Unsubscribe = 5,
    Event = 6,
  }
}
