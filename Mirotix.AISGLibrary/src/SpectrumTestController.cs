using System;
using System.Linq;
using System.Threading;
using Gardezo.AISGModem;
using Gardezo.AisgLibrary;

namespace Mirotix.AISG.Library
{
    /// <summary>
    /// The SpectrumTestController is responsible for constantly sending bit patterns at
    /// the -12dBm transmit.  This is the highest output power over an interval and
    /// can be used to determine spectrum leakage through the TMA.
    /// </summary>
    public class SpectrumTestController
    {
        /* *** MEMBER VARIABLES *** */
        private AISGModem _Port;
        private AISGLog _Log;
        private Thread _WorkerThread;
        private volatile ManualResetEvent _WorkerThreadExitEvent;
        private byte _BitPattern;

        public enum TestData : byte
        {
            /// <summary>
            /// 0x55 is the byte value sent repeatedly when this pattern is chosen.
            /// </summary>
            Alternating = 0x55,
            Zeros = 0x00
        }

        /* *** PUBLIC INTERFACE *** */
        public SpectrumTestController(AISGModem port, AISGLog theLog)
        {
            _Log = theLog;
            _Port = port;

            _WorkerThread = null;
            // One event is reused across runs; Start resets it so a previous Stop does not end the
            // new worker at once.
            _WorkerThreadExitEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Start the spectrum portion of the test
        /// </summary>
        /// <param name="bitPattern">Bit pattern to transmit continuously</param>
        public void Start(TestData bitPattern)
        {
            _BitPattern = (byte)bitPattern;

            _WorkerThreadExitEvent.Reset();
            _WorkerThread = new Thread(new ThreadStart(ProcessWorkerThread));
            _WorkerThread.Name = "Spectrum Test Transmitter";
            // The port is opened and put in spectrum mode before the worker starts, so the first
            // fill goes out in that mode.
            _Port.Open();
            _Port.Mode = InterfaceMode.SpectrumTest;
            _WorkerThread.Start();
        }

        /// <summary>
        /// Stops transmission from noise bits
        /// </summary>
        public void Stop()
        {
            // Stop without a prior Start, or a second Stop, does nothing and leaves the port as it
            // is.
            if (_WorkerThread != null)
            {
                _WorkerThreadExitEvent.Set();
                // Join waits for the current FillTxBuffer call to return, so Stop can block for up
                // to one fill cycle.
                _WorkerThread.Join();
                _WorkerThread = null;
                _Port.Close();
            }
        }

        private void ProcessWorkerThread()
        {
            _Log.LogControllerMessage(DateTime.Now, "Spectrum Test", String.Format("Starting Spectrum Test Mode with Bit Pattern: 0x{0:X2}", _BitPattern));

            while (true)
            {
                // The zero timeout polls the event without blocking, so the stop check runs once
                // per fill call.
                if (_WorkerThreadExitEvent.WaitOne(0, false))
                    break;

                // Fill Transmit Buffer
                _Port.FillTxBuffer(_BitPattern, 50, 500);
            }


            _Log.LogControllerMessage(DateTime.Now, "Spectrum Test", "Stopping Spectrum Test Mode");
        }
    }
}
