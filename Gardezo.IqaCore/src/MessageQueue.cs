/*
 * Routes messages through two synchronous handler layers on the calling thread and hands anything
 * still unhandled to one background thread that delivers it to ApplicationMessage subscribers.
 * QueueCoreMessage raises L0 then L1 and stops as soon as a handler marks the message handled;
 * QueueApplicationMessage appends to a locked queue and signals an auto-reset event. Start must
 * run before either queue method, since both throw while the queue is not running. Stop clears the
 * flag and wakes the worker so its loop ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Gardezo.Platform.Pim;

namespace Gardezo.IqaCore
{
    internal class MessageQueue
    {
        #region Events
        public delegate void MessageEventHandler(IMessage o);
        public event MessageEventHandler L0CoreMessage;
        public event MessageEventHandler L1CoreMessage;
        public event MessageEventHandler ApplicationMessage;
        #endregion

        private readonly Queue<IMessage> m_applicationQueue = new Queue<IMessage>();
        private readonly AutoResetEvent m_applicationResetEvent = new AutoResetEvent(false);
        private readonly Iqa m_iqa;
        /// <summary>
        /// Batch buffer reused by the worker thread; its length caps how many messages are taken
        /// per lock.
        /// </summary>
        private readonly IMessage[] m_messages = new IMessage[10];
        private Thread m_applicationThread;

        private Boolean m_running = false;

        public MessageQueue(Iqa iqa)
        {
            m_iqa = iqa;
        }

        public void Start()
        {
            if (!m_running)
            {
                m_running = true;
                m_applicationThread = new Thread(ProcessApplicationMessages) { Name = "IQAAppMessageThread", IsBackground = true };
                m_applicationThread.Start();
            }
        }

        public void Stop()
        {
            if (m_running)
            {
                m_running = false;
                m_applicationResetEvent.Set();
                // Joining from the worker itself would wait on its own exit, so Stop called from
                // an application handler only clears the flag; other callers wait up to 5000 ms.
                if (Thread.CurrentThread != m_applicationThread)
                    m_applicationThread.Join(5000);
            }
        }

        /// <summary>
        /// Queues an IQA Core-level message to be processed by layer 0, then layer 1.
        /// If neither layer handles it, it will be queued as an application-level message
        /// to be processed by the state machine.
        /// </summary>
        /// <param name="m">IQA Core Message.</param>
        public void QueueCoreMessage(IMessage m)
        {
            if (!m_running)
                throw new InvalidOperationException("MessageQueue is stopped.");

            // Core messages may not be queued from inside application handlers; they must come
            // from another thread.
            if (Thread.CurrentThread == m_applicationThread)
                throw new InvalidOperationException("Cannot queue core messages from application thread");

            if (m.Handled) return;
            OnL0CoreMessage(m);
            if (m.Handled) return;
            OnL1CoreMessage(m);
            if (m.Handled) return;

            QueueApplicationMessage(m);
        }

        /// <summary>
        /// Queues an IQA Core message to be handled by the application.
        /// </summary>
        /// <param name="m">IQA Core message.</param>
        public void QueueApplicationMessage(IMessage m)
        {
            if (!m_running)
                throw new InvalidOperationException("MessageQueue is stopped.");
            lock (m_applicationQueue)
            {
                m_applicationQueue.Enqueue(m);
            }
            // Signalled after leaving the lock; an AutoResetEvent stays set until one wait
            // consumes it, so a signal sent while the worker is busy is not lost.
            m_applicationResetEvent.Set();
        }

        private void ProcessApplicationMessages()
        {
            while (m_running)
            {
                int count = 0;
                lock (m_applicationQueue)
                {
                    // Takes at most ten per pass: with 25 queued, passes deliver 10, 10 and 5
                    // before the worker waits.
                    count = Math.Min(m_applicationQueue.Count, m_messages.Length);
                    for (int i = 0; i < count; i++ )
                    {
                        m_messages[i] = m_applicationQueue.Dequeue();
                    }
                }
                if (count > 0)
                {
                    // Handlers run outside the lock, so producers can keep enqueuing while a batch
                    // is delivered.
                    for (int i = 0; i < count; i++)
                    {
                        OnApplicationMessage(m_messages[i]);
                    }
                    // Sleep(0) gives up the rest of the time slice between batches.
                    Thread.Sleep(0);
                }
                else
                {
                    m_applicationResetEvent.WaitOne();
                }
            }
        }

        private void OnL0CoreMessage(IMessage m)
        {
            if (L0CoreMessage != null)
                L0CoreMessage(m);
        }

        private void OnL1CoreMessage(IMessage m)
        {
            if (L1CoreMessage != null)
                L1CoreMessage(m);
        }

        private void OnApplicationMessage(IMessage m)
        {
            if (ApplicationMessage != null)
                ApplicationMessage(m);
        }
    }
}
