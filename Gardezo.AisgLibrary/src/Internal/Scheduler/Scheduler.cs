/*
 * Runs a single worker thread that takes turns among registered consumers. Each cycle it picks the
 * first consumer whose delay has passed, sends the frame that consumer hands back, then waits for
 * a reply for the time the consumer named. Port callbacks feed received bytes into a frame
 * receiver, and complete frames come back through FrameDispatcher to whichever consumer is
 * current. The worker and these callbacks share the current consumer and two received flags under
 * _CurrentConsumerLock, which is how the worker learns whether a frame, stray data or nothing
 * arrived. Start must run before any scheduling happens, and Stop ends the thread and closes the
 * port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Gardezo.AisgModem;
using Gardezo.AisgLibrary.Internal.Hdlc;

namespace Gardezo.AisgLibrary.Internal.Scheduler
{
    /// <summary>
    /// The scheduler class 
    /// </summary>
    class Scheduler
    {
        /// <summary>
        /// Pairs a consumer with the earliest time it may be chosen again; ScheduleAfter starts at
        /// creation time, so a newly added consumer is due on the next cycle.
        /// </summary>
        private class ConsumerListItem
        {
            private IScheduledCommunicationConsumer _Consumer;
            public IScheduledCommunicationConsumer Consumer
            {
                get { return _Consumer; }
            }

            public DateTime ScheduleAfter = DateTime.Now;

            public ConsumerListItem(IScheduledCommunicationConsumer consumer)
            {
                _Consumer = consumer;
            }
        }

        /* *** MEMBER VARIABLES *** */
        private Thread _SchedulerWorkerThread;
        /// <summary>
        /// Set by Stop to end the worker loop; Start resets it so a signal left over from an
        /// earlier Stop does not end a new thread at once.
        /// </summary>
        private ManualResetEvent _WorkerThreadExitEvent;

        /// <summary>
        /// Kept in round-robin order: a consumer that gets a turn is moved to the end, and every
        /// access locks this list because the worker reads it while other threads add and remove.
        /// </summary>
        private LinkedList<ConsumerListItem> _Consumers = new LinkedList<ConsumerListItem>();
        private AISGLog _Log;
        private AISGModem _Port;

        /* *** CONSUMER CONTEXT *** */
        private object _CurrentConsumerLock = new object();
        /// <summary>
        /// The consumer whose turn it is, or null when none was due; FrameDispatcher delivers
        /// frames only to this one.
        /// </summary>
        private ConsumerListItem _CurrentConsumer;
        /// <summary>
        /// Set when a complete frame arrives during the current turn and cleared by the worker at
        /// the start of each turn.
        /// </summary>
        private bool _CurrentConsumerFrameReceived;
        /// <summary>
        /// Set when any bytes or a framing error arrive during the current turn, which lets the
        /// worker tell an invalid frame apart from silence.
        /// </summary>
        private bool _CurrentConsumerDataReceived;

        private FrameReceiver _FrameReceiver;
        private FrameTransmitter _FrameTransmitter;

        /* *** Public *** */
        public Scheduler(AISGModem port, AISGLog log)
        {
            _Port = port;
            _Log = log;

            _SchedulerWorkerThread = null;
            _WorkerThreadExitEvent = new ManualResetEvent(false);

            _FrameReceiver = new FrameReceiver(_Log);

            // Port and receiver callbacks can arrive while the worker thread runs, which is why
            // every handler they reach takes _CurrentConsumerLock before touching the turn state.
            _Port.DataReceived += new AISGModem.DataReceivedDelegate(OnPortDataAvailable);
            _Port.ReceiveFramingError += new AISGModem.ReceiveFramingErrorDelegate(OnPortReceiveError);

            _FrameReceiver.HDLCFrameReceived += new FrameReceiver.HDLCFrameReceivedDelegate(FrameDispatcher);

            _FrameTransmitter = new FrameTransmitter(_Port);
        }

        void OnPortReceiveError()
        {
            // A framing error counts as received data that held no valid frame.
            FramingErrorReceived();
            _FrameReceiver.DataFramingErrorReceived();
        }

        void OnPortDataAvailable(byte[] buffer, int actuallyRead)
        {
            // The modem has read its stream into a 1024-byte buffer; actuallyRead bytes are valid.
            int readLength = buffer.Length;

            if (actuallyRead > 0)
            {
                // Bytes go to the frame receiver first, which may lead to FrameDispatcher for a
                // complete frame; then the turn is marked as having seen data.
                _FrameReceiver.ProcessReceivedData(buffer, actuallyRead);
                DataReceived(buffer, readLength);
            }
        }

        public void AddComsumer(IScheduledCommunicationConsumer consumer)
        {
            lock (_Consumers)
            {
                ConsumerListItem lItem = new ConsumerListItem(consumer);
                _Consumers.AddLast(lItem);
            }
        }

        public bool RemoveConsumer(IScheduledCommunicationConsumer consumer)
        {
            lock (_Consumers)
            {
                // Matches by reference and removes only the first matching entry; returning right
                // after Remove ends the enumeration before the changed list is read again.
                foreach (ConsumerListItem item in _Consumers)
                {
                    if (item.Consumer == consumer)
                        return _Consumers.Remove(item);
                }

                return false;
            }
        }

        private bool RemoveConsumer(ConsumerListItem consumer)
        {
            lock (_Consumers)
            {
                // Removes this exact list entry; returns false when it is no longer in the list.
                return _Consumers.Remove(consumer);
            }
        }

        public void Start()
        {
            _Port.Open();
            _WorkerThreadExitEvent.Reset();
            _SchedulerWorkerThread = new Thread(new ThreadStart(ProcessWorkerThread));
            _SchedulerWorkerThread.Name = "Communication Scheduler";
            // A background thread does not keep the process alive if Stop is never called.
            _SchedulerWorkerThread.IsBackground = true;
            _SchedulerWorkerThread.Start();
        }

        public void Stop()
        {
            if (_SchedulerWorkerThread != null)
            {
                // Joining from the worker itself would wait on its own end forever, so this case
                // is refused.
                if (Thread.CurrentThread == _SchedulerWorkerThread)
                    throw new InvalidOperationException("Cannot stop the scheduler from it's own worker thread.");

                _WorkerThreadExitEvent.Set();
                _SchedulerWorkerThread.Join();
            }

            // The port is closed even when Start never ran.
            if (_Port != null)
                _Port.Close();
        }

        private ConsumerListItem FindNextConsumerToSchedule()
        {
            lock (_Consumers)
            {
                // Example: with A and B both due at time T and A returning a minimum delay of 200,
                // A is chosen, the list becomes B, A, and A is not due again before T plus 200 ms.
                DateTime curTime = DateTime.Now;
                ConsumerListItem returnValue = null;

                foreach (ConsumerListItem item in _Consumers)
                {
                    if (item.ScheduleAfter <= curTime)
                    {
                        returnValue = item;
                        break;
                    }
                }

                if (returnValue != null)
                {
                    _Consumers.Remove(returnValue);
                    returnValue.ScheduleAfter = curTime.AddMilliseconds(returnValue.Consumer.GetMinimumScheduleDelay());
                    _Consumers.AddLast(returnValue);
                }

                return returnValue;
            }
        }

        private void ProcessWorkerThread()
        {
            while (true)
            {

                // Each pass is one turn: pick a consumer, clear the flags, send its frame, then
                // wait for a reply or for the timeout.
                ConsumerListItem nextConsumer = FindNextConsumerToSchedule();

                lock (_CurrentConsumerLock)
                {
                    _CurrentConsumer = nextConsumer;
                    _CurrentConsumerFrameReceived = false;
                    _CurrentConsumerDataReceived = false;
                }

                byte[] messageToTransmit = null;
                // 100 ms is the wait used when no consumer is due, so an idle loop still checks
                // the exit event regularly.
                int receiveTimeout = 100;

                lock (_CurrentConsumerLock)
                {
                    if (_CurrentConsumer != null)
                    {
                        try
                        {
                            // Consumer exceptions are logged rather than thrown, so one failing
                            // consumer does not end the worker thread; the frame stays null and
                            // the turn ends early.
                            messageToTransmit = _CurrentConsumer.Consumer.GetNextFrameToSend(out receiveTimeout);
                            byte consumerAddress = _CurrentConsumer.Consumer.GetAddress();
                            AISGProtocolVersion consumerVersion = _CurrentConsumer.Consumer.GetProtocolVersion();
                        }
                        catch (Exception ec)
                        {
                            _Log.LogErrorMessage(DateTime.Now, "Exception", "An exception was encountered by the Scheduler when requesting the next frame from a consumer: " + ec.Message, null);
                        }
                    }
                }


                if (messageToTransmit != null)
                {
                    Thread.Sleep(10);

                    // The frame is logged before transmission, so a transmit that throws still
                    // leaves a trace.
                    _Log.LogHDLCFrameTransmitted(DateTime.Now, AISGProtocolVersion.HDLC, null, null, messageToTransmit);

                    try
                    {
                        _FrameTransmitter.Transmit(messageToTransmit);
                    }
                    catch (Exception ec)
                    {
                        _Log.LogErrorMessage(DateTime.Now, "Transmit Exception", ec.Message, null);
                    }
                }
                else
                {
                    // If the current consumer has nothing to send, skip the wait and start again.
                    bool consumerHadNothingToSend;
                    lock (_CurrentConsumerLock)
                    {
                        // True only when a consumer was due but had no frame; with no consumer at
                        // all the code falls through to the 100 ms wait below.
                        consumerHadNothingToSend = _CurrentConsumer != null;
                    }

                    if (consumerHadNothingToSend)
                    {
                        // A short pass on the exit event keeps the loop from spinning and lets
                        // Stop end it.
                        if (_WorkerThreadExitEvent.WaitOne(10, false))
                            break;
                        continue;
                    }
                }

                bool gotExitEvent = false;

                // Example: a timeout of 300 gives up to about thirty 10 ms polls of the exit event
                // before the turn ends.
                DateTime endWaitTime = DateTime.Now.AddMilliseconds(receiveTimeout);

                while (DateTime.Now < endWaitTime)
                {
                    if (_WorkerThreadExitEvent.WaitOne(10, false))
                    {
                        gotExitEvent = true;
                        break;
                    }

                    lock (_CurrentConsumerLock)
                    {
                        // If the current consumer wants to not wait for a timeout
                        // and we've already received a frame, skip the delay.
                        if (_CurrentConsumer != null && !_CurrentConsumer.Consumer.WaitForTimeout)
                        {
                            if (_CurrentConsumerFrameReceived)
                                break;
                        }
                    }
                }

                // Exit is checked once the wait ends, so Stop takes effect within about one 10 ms
                // poll.
                if (gotExitEvent)
                    break;

                lock (_CurrentConsumerLock)
                {
                    if (_CurrentConsumer != null)
                    {
                        // A received frame means the turn got its answer; otherwise stray data is
                        // reported as an invalid frame and silence as a receive timeout, each at
                        // most once per turn.
                        if (!_CurrentConsumerFrameReceived)
                        {
                            if (_CurrentConsumerDataReceived)
                            {
                                try
                                {
                                    _Log.LogErrorMessage(DateTime.Now, "Invalid Frame Received", "Data was received from the bus, but no valid HDLC frame was found.", null);
                                    _CurrentConsumer.Consumer.OnInvalidFrameReceived();
                                }
                                catch (Exception ec)
                                {
                                    _Log.LogErrorMessage(DateTime.Now, "Exception", ec.Message, null);
                                }
                            }
                            else
                            {
                                try
                                {
                                    _CurrentConsumer.Consumer.OnReceiveTimeout();
                                }
                                catch (Exception ec)
                                {
                                    _Log.LogErrorMessage(DateTime.Now, "Exception", ec.Message, null);
                                }
                            }
                        }
                    }
                }
            }
        }
        #region Receiver Thread

        private void FrameDispatcher(DateTime frameReceived, byte[] frame)
        {
            if (frame != null)
            {
                // Logged before the lock is taken, so the trace shows every frame even when no
                // consumer is current.
                _Log.LogHDLCFrameReceived(frameReceived, AISGProtocolVersion.HDLC, null, null, frame);

                lock (_CurrentConsumerLock)
                {
                    // The flag is set under the same lock the worker uses, which also keeps the
                    // current consumer from changing while the frame is being delivered.
                    _CurrentConsumerFrameReceived = true;

                    if (_CurrentConsumer != null)
                    {
                        try
                        {
                            _CurrentConsumer.Consumer.OnFrameReceived(frameReceived, frame);
                        }
                        catch (Exception ec)
                        {
                            _Log.LogErrorMessage(DateTime.Now, "Exception", ec.Message, null);
                        }
                    }
                }
            }
        }

        private void DataReceived(byte[] data, int dataLength)
        {
            // Any non-empty input counts here, whether or not it forms a valid frame.
            if (data != null && dataLength > 0)
            {
                lock (_CurrentConsumerLock)
                {
                    _CurrentConsumerDataReceived = true;
                }
            }
        }

        private void FramingErrorReceived()
        {
            lock (_CurrentConsumerLock)
            {
                // Has the same effect as received data, so a framing error with no frame ends the
                // turn as an invalid frame rather than a timeout.
                _CurrentConsumerDataReceived = true;
            }
        }
        #endregion
    }
}
