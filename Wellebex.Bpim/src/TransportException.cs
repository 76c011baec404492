/*
 * Exception type for transport failures, optionally wrapping the underlying cause.
 */
using System;

namespace Wellebex.Bpim {

  public class TransportException : Exception {
    public TransportException(string message)
      : base(message) {
    }

    public TransportException(string message, Exception innerException)
      : base(message, innerException) {
    }
  }

}
