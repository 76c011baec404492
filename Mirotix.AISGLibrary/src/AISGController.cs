/*
 * Wraps a scheduler that drives an AISG modem. The modem comes either from a serial port name and
 * baud rate or from a caller-supplied instance. Start creates and starts the scheduler and marks
 * the controller opened. Stop halts it, drops it and clears the flag. Adding or removing consumers
 * is forwarded to the current scheduler, so it needs Start first.
 */
using System;

namespace Mirotix.AISG.Library
{
    internal class AISGController
    {
        /// <summary>
        /// One log serves the controller's whole lifetime and is handed to every scheduler that
        /// Start creates, including after a restart.
        /// </summary>
        private AISGLog _theLog = new AISGLog();

        //Scheduler
        private Internal.Scheduler.Scheduler _Scheduler;

        public AISGLog Log { get { return _theLog; } }

        public void Start(string serialPortName, int baudRate)
        {
            //Open device
            this.Start(new Gardezo.AISGModem.SerialModem(serialPortName, baudRate));
        }

        public void Start(Gardezo.AISGModem.AISGModem modem)
        {
            //Create and start scheduler
            _Scheduler = new Internal.Scheduler.Scheduler(modem, _theLog);
            _Scheduler.Start();

            m_opened = true;
        }

        public void Stop()
        {
            //Stop scheduler
            _Scheduler.Stop();
            _Scheduler = null;

            m_opened = false;
        }

        private bool m_opened = false;
        public bool Opened
        {
            get
            {
                return m_opened;
            }
        }

        //Consumers
        public void AddCommunicationConsumer(Internal.Scheduler.IScheduledCommunicationConsumer consumer)
        {
            _Scheduler.AddComsumer(consumer);
        }
        public void RemoveCommunicationConsumer(Internal.Scheduler.IScheduledCommunicationConsumer consumer)
        {
            _Scheduler.RemoveConsumer(consumer);
        }

        /**
         * Returns an array of serial port names
         **/
        public static string[] GetSerialPortNames()
        {
            string[] arrayOfNames = System.IO.Ports.SerialPort.GetPortNames();
            // Uses default string order, so "COM10" sorts before "COM2".
            System.Array.Sort(arrayOfNames);

            return arrayOfNames;
        }
    }
}
