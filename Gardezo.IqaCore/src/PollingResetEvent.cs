/*
 * Lets a caller block until the instrument's measurement cache has advanced by a given count since
 * the last Reset, or until the instrument closes. The constructor subscribes to core messages.
 * Reset records the cache number, tick count and count under a lock on the event. The handler sets
 * the event when Iqa.CacheUpdated reports enough progress or a ClosedInfo arrives. Wait blocks on
 * it, returns at once if the instrument is not open, and can pad to a minimum time.
 */
using System;
using System.Threading;
using Gardezo.Platform.Pim;

namespace Gardezo.IqaCore {

	public class PollingResetEvent : IDisposable
	{
		private readonly Iqa m_iqa;
		private readonly ManualResetEvent m_resetEvent = new ManualResetEvent(false);
	  private int m_ticks;
	  private byte m_cacheNumber;
	  private int m_count;

    public PollingResetEvent(Iqa iqa)
    {
      this.m_iqa = iqa;
      this.m_iqa.MessageQueue.L1CoreMessage += this.OnL1CoreMessage;
    }

    public void Dispose() => this.m_iqa.MessageQueue.L1CoreMessage -= this.OnL1CoreMessage;

    public void Reset(int count)
    {
      lock (this.m_resetEvent)
      {
        this.m_ticks = Environment.TickCount;
        this.m_cacheNumber = this.m_iqa.CacheNumber;
        this.m_count = count;
        this.m_resetEvent.Reset();
      }
    }

    public void Wait() => this.Wait(0);

    public void Wait(int time_ms)
    {
      if (!this.m_iqa.IsOpen)
        return;
      this.m_resetEvent.WaitOne();
      if (time_ms <= 0)
        return;
      // Example: Reset at tick 1000, released at tick 1300 with Wait(500), sleeps 200 ms more, so
      // 500 ms pass since Reset.
      int remaining_ms = time_ms - (Environment.TickCount - this.m_ticks);
      if (remaining_ms <= 0)
        return;
      Thread.Sleep(remaining_ms);
    }

    private void OnL1CoreMessage(IMessage o)
    {
      MeasurementInfo measurementInfo = o as MeasurementInfo;
      if (measurementInfo != null)
      {
        lock (this.m_resetEvent)
        {
          if (!Iqa.CacheUpdated(this.m_cacheNumber, measurementInfo.CacheNumber, this.m_count))
            return;
          this.m_resetEvent.Set();
        }
      }
      else
      {
        if (!(o is ClosedInfo))
          return;
        this.m_resetEvent.Set();
      }
    }
	}

}
