/*
 * Routes each message through two synchronous core stages, then hands it to one background thread
 * that delivers it to application handlers. QueueCoreMessage runs L0CoreMessage and then
 * L1CoreMessage on the caller's thread, and stops as soon as a handler marks the message Handled.
 * Unhandled messages go into a locked queue, which the background thread empties in batches of up
 * to ten. Call Start before queueing, because both queue methods throw while stopped. Stop wakes
 * the thread and waits for it to finish, unless Stop is called from that thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
	internal class MessageQueue
	{
		#region Fields

		private IQA m_iqa;

		private Queue<IMessage> m_applicationQueue = new Queue<IMessage>();

		private AutoResetEvent m_applicationResetEvent = new AutoResetEvent(false);

		private Thread m_applicationThread;

		/// <summary>
		/// A reused batch buffer whose length caps how many messages one pass takes, so handlers
		/// run outside the queue lock.
		/// </summary>
		private IMessage[] m_messages = new IMessage[10];

		bool m_running;

		#endregion

		public MessageQueue(IQA iqa)
		{
			m_iqa = iqa;
		}

		public void Start()
		{
			if (!m_running)
			{
				m_running = true;

				m_applicationThread = new Thread(ProcessApplicationMessages);
				m_applicationThread.Name = "IQAAppMessageThread";
				m_applicationThread.IsBackground = true;

				m_applicationThread.Start();
			}
		}

		public void Stop()
		{
			if (m_running)
			{
				m_running = false;

				m_applicationResetEvent.Set();

				// Joining from the application thread itself would wait forever. A handler that
				// calls Stop just returns, and the loop exits on its next check of m_running.
				if (Thread.CurrentThread != m_applicationThread)
				{
					m_applicationThread.Join();

				}
			}
		}

		public void QueueCoreMessage(IMessage m)
		{
			if (!m_running)
			{
				throw new InvalidOperationException("MessageQueue is stopped.");
			}

			// Rejects calls made from inside an application handler, so core stages run only on
			// other threads.
			if (Thread.CurrentThread == m_applicationThread)
			{
				throw new InvalidOperationException("Cannot queue core messages from application thread");
			}

			// A message that is already marked Handled is dropped before any stage sees it.
			if (m.Handled)
				return;

			OnL0CoreMessage(m);
			if (m.Handled)
				return;

			OnL1CoreMessage(m);
			if (m.Handled)
				return;

			QueueApplicationMessage(m);
		}

		public void QueueApplicationMessage(IMessage m)
		{
			if (!m_running)
			{
				throw new InvalidOperationException("MessageQueue is stopped.");
			}

			lock (m_applicationQueue)
			{
				m_applicationQueue.Enqueue(m);
			}

			// If the thread is busy when this fires, the AutoResetEvent stays signalled, so the
			// thread's next WaitOne returns at once.
			m_applicationResetEvent.Set();
		}

		private void ProcessApplicationMessages()
		{
			while (m_running)
			{
				int count = 0;

				lock (m_applicationQueue)
				{
					// Example: with 25 messages waiting, successive passes take 10, 10, then 5.
					count = Math.Min(m_applicationQueue.Count, m_messages.Length);

					for (int i = 0; i < count; ++i)
					{
						m_messages[i] = m_applicationQueue.Dequeue();
					}
				}

				if (count > 0)
				{
					for (int i = 0; i < count; ++i)
					{
						OnApplicationMessage(m_messages[i]);
					}

					Thread.Sleep(0);
				}
				else
				{
					// Stop sets this event, so the wait returns and the while condition sees
					// m_running false.
					m_applicationResetEvent.WaitOne();
				}
			}
		}

		public delegate void MessageEventHandler(IMessage o);

		public event MessageEventHandler L0CoreMessage;

		public event MessageEventHandler L1CoreMessage;

		public event MessageEventHandler ApplicationMessage;

		private void OnL0CoreMessage(IMessage m)
		{
			var e = L0CoreMessage;
			if (e != null)
			{
				e(m);
			}
		}

		private void OnL1CoreMessage(IMessage m)
		{
			var e = L1CoreMessage;
			if (e != null)
			{
				e(m);
			}
		}

		private void OnApplicationMessage(IMessage m)
		{
			var e = ApplicationMessage;
			if (e != null)
			{
				e(m);
			}
		}
	}
}
