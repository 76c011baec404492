/*
 * Wraps Monitor.TryEnter so that a lock can be held by a using block. Lock enters the monitor on
 * the given object or throws LockTimeoutException after the wait (10 seconds by default), and
 * Dispose exits the monitor.
 */
namespace Gardezo.Platform
{
	public struct TimedLock : IDisposable
	{
		private object _target;

		public static TimedLock Lock(object o)
		{
			return Lock(o, TimeSpan.FromSeconds(10));
		}

		public static TimedLock Lock(object o, TimeSpan timeout)
		{
			TimedLock timedLock = new TimedLock(o);
			// On timeout it throws before returning, so the using block never runs and no Exit is
			// needed.
			if (!Monitor.TryEnter(o, timeout))
			{
				throw new LockTimeoutException();
			}
			return timedLock;
		}

		private TimedLock(object o)
		{
			_target = o;
		}

		public void Dispose()
		{
			Monitor.Exit(_target);
		}
	}
	public class LockTimeoutException : System.ApplicationException
	{
		public LockTimeoutException()
			: base("Timeout waiting for lock")
		{
		}

		public LockTimeoutException(string message)
			: base(message)
		{
		}

		public LockTimeoutException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public override string ToString()
		{
			return base.ToString();
		}
	}
}
