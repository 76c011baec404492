/*
 * Drives a DAQmx-based front end through digital lines. The constructor reads identity and option
 * bits from input ports, and Initialize opens one output writer per control line and sets a known
 * starting state. The port and RF properties then pulse or set those lines. Initialize must run
 * before TxPort, RxPort or RfOn are set, because their setters use the writers and RxSwitchState
 * it creates. Setters share one lock, and every line write goes through LED or Switch, which retry
 * up to three times and then throw a DaqException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using NationalInstruments.DAQmx;

namespace Gardezo.BpimCore.FrontEnd
{
    public class BpimFrontEnd : AbstractFrontEnd 
    {
        #region Static Methods
        /// <summary>
        /// Lists the DAQmx devices on the local system; if the query throws, the error is printed
        /// and an empty array is returned instead of the exception propagating.
        /// </summary>
        public static string[] Devices
        {
            get
            {
                string[] devices = new string[0];
                try
                {
                    devices = DaqSystem.Local.Devices;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[BPIMFrontEnd] Unable to read device list. {0}", ex);
                }
                return devices;
            }
        }
        #endregion

        #region Constants
        /// <summary>
        /// Switch drives a line low for PULSE_TIME_ms, then high, then waits RECHARGE_TIME_ms, so
        /// each switch change blocks for at least 550 ms.
        /// </summary>
        const int PULSE_TIME_ms = 50;
        const int RECHARGE_TIME_ms = 500;
        #endregion

        #region Private Members
        /// <summary>
        /// Guards the property setters so a multi-step switch sequence finishes before another
        /// setter starts; the getters read without it.
        /// </summary>
        object m_lock = new object();

        string m_device;

        /// <summary>
        /// Each writer wraps one output line and stays null until Initialize creates it.
        /// </summary>
        DigitalSingleChannelWriter m_rxDirWriter = null;

        DigitalSingleChannelWriter m_rxP1Writer = null;

        DigitalSingleChannelWriter m_rxP2Writer = null;

        DigitalSingleChannelWriter m_txDirWriter = null;

        DigitalSingleChannelWriter m_tx1P1Writer = null;

        DigitalSingleChannelWriter m_tx1P2Writer = null;

        DigitalSingleChannelWriter m_tx2P1Writer = null;

        DigitalSingleChannelWriter m_tx2P2Writer = null;

        DigitalSingleChannelWriter m_rfOnWriter = null;

        FrontPort m_txPort;

        FrontPort m_rxPort;

        bool m_rfOn;
        #endregion

        #region Properties
        public string DeviceID { get; protected set; } = null;

        public int ModelID { get; protected set; } = 0;
        #endregion

        #region Methods
        internal BpimFrontEnd(string device, ILogger logger = null)
        {
            m_device = device;
            m_logger = logger;

            // DeviceID is the device's serial number written in uppercase hexadecimal.
            DeviceID = DaqSystem.Local.LoadDevice(m_device).SerialNumber.ToString("X");

            // port0 = Model ID
            Task task = new Task();
            task.DIChannels.CreateChannel(m_device + "/port0", "ID", ChannelLineGrouping.OneChannelForAllLines);
            DigitalSingleChannelReader reader = new DigitalSingleChannelReader(task.Stream);
            // Input bits are inverted, so a line held low reads as 1; for example, a raw port byte
            // of 0xFA gives a ModelID of 0x05.
            ModelID = reader.ReadSingleSamplePortByte() ^ (byte)0xFF;
            task.Stop();
            task.Dispose();

            // port1 = Options, custom options
            task = new Task();
            task.DIChannels.CreateChannel(m_device + "/port1", "Options", ChannelLineGrouping.OneChannelForAllLines);
            reader = new DigitalSingleChannelReader(task.Stream);
            int option = reader.ReadSingleSamplePortByte() ^ (byte)0xFF;
            // Keeps bits 2 to 4 of the inverted byte: a raw 0xF3 inverts to 0x0C, masks to 0x0C
            // and shifts to a CustomOption of 3.
            CustomOption = (option & 0x1C) >> 2;
            task.Stop();
            task.Dispose();

            // line5 = D option
            task = new Task();
            task.DIChannels.CreateChannel(m_device + "/port1/line5", "OptionD", ChannelLineGrouping.OneChannelForEachLine);
            reader = new DigitalSingleChannelReader(task.Stream);
            // Same active-low rule for a single line: a low input sets the option to true.
            OptionD = !reader.ReadSingleSampleSingleLine();
            task.Stop();
            task.Dispose();

            // line6 = B option
            task = new Task();
            task.DIChannels.CreateChannel(m_device + "/port1/line6", "OptionB", ChannelLineGrouping.OneChannelForEachLine);
            reader = new DigitalSingleChannelReader(task.Stream);
            OptionB = !reader.ReadSingleSampleSingleLine();
            task.Stop();
            task.Dispose();

            // line7 = F option
            task = new Task();
            task.DIChannels.CreateChannel(m_device + "/port1/line7", "OptionF", ChannelLineGrouping.OneChannelForEachLine);
            reader = new DigitalSingleChannelReader(task.Stream);
            OptionF = !reader.ReadSingleSampleSingleLine();
            task.Stop();
            task.Dispose();
        }

        /// <summary>
        /// Opens an output task for each control line and writes most switch lines high as their
        /// idle level. It then selects Port1 on TX and RX with Switch1 active and blinks the RF
        /// LED.
        /// </summary>
        public void Initialize()
        {
            Task task = new Task();

            // port2 = Control
            // line0 = BPIM_SW_DIR
            task = new Task();
            task.DOChannels.CreateChannel(m_device + "/port2/line0", "rxDir", ChannelLineGrouping.OneChannelForEachLine);
            m_rxDirWriter = new DigitalSingleChannelWriter(task.Stream);
            
            // BPIM_RX_P1_SW / BPIM_RX_P1_LED
            task = new Task();
            task.DOChannels.CreateChannel(m_device + "/port2/line1", "rxP1", ChannelLineGrouping.OneChannelForEachLine);
            m_rxP1Writer = new DigitalSingleChannelWriter(task.Stream);
            m_rxP1Writer.WriteSingleSampleSingleLine(true, true);
            
            // BPIM_RX_P2_SW / BPIM_RX_P2_LED
            task = new Task();
            task.DOChannels.CreateChannel(m_device + "/port2/line2", "rxP2", ChannelLineGrouping.OneChannelForEachLine);
            m_rxP2Writer = new DigitalSingleChannelWriter(task.Stream);
            m_rxP2Writer.WriteSingleSampleSingleLine(true, true);
            
            // BPIM_TX1_SW_DIR
            task = new Task();
            task.DOChannels.CreateChannel(m_device + "/port2/line3", "txDir", ChannelLineGrouping.OneChannelForEachLine);
            m_txDirWriter = new DigitalSingleChannelWriter(task.Stream);
            
            // BPIM_TX1_P1_SW / BPIM_TX1_P1_LED
            task = new Task();
            task.DOChannels.CreateChannel(m_device + "/port2/line4", "tx1P1", ChannelLineGrouping.OneChannelForEachLine);
            m_tx1P1Writer = new DigitalSingleChannelWriter(task.Stream);
            m_tx1P1Writer.WriteSingleSampleSingleLine(true, true);
            
            // BPIM_TX1_P1_SW / BPIM_TX1_P2_LED
            task = new Task();
            task.DOChannels.CreateChannel(m_device + "/port2/line5", "tx1P2", ChannelLineGrouping.OneChannelForEachLine);
            m_tx1P2Writer = new DigitalSingleChannelWriter(task.Stream);
            m_tx1P2Writer.WriteSingleSampleSingleLine(true, true);
          
            // BPIM_TX2_P1_SW / BPIM_TX2_P1_LED
            task = new Task();
            task.DOChannels.CreateChannel(m_device + "/port1/line0", "tx2P1", ChannelLineGrouping.OneChannelForEachLine);
            m_tx2P1Writer = new DigitalSingleChannelWriter(task.Stream);
            m_tx2P1Writer.WriteSingleSampleSingleLine(true, true);
            
            // BPIM_TX2_P2_SW / BPIM_TX2_P2_LED
            task = new Task();
            task.DOChannels.CreateChannel(m_device + "/port1/line1", "tx2P2", ChannelLineGrouping.OneChannelForEachLine);
            m_tx2P2Writer = new DigitalSingleChannelWriter(task.Stream);
            m_tx2P2Writer.WriteSingleSampleSingleLine(true, true);
            
            // line7 = RF_ON_LED
            task = new Task();
            task.DOChannels.CreateChannel(m_device + "/port2/line7", "rfOn", ChannelLineGrouping.OneChannelForEachLine);
            m_rfOnWriter = new DigitalSingleChannelWriter(task.Stream);
            
            // RxSwitchState has to exist before RxPort is set below, because the RxPort setter
            // writes its Switch1 entry.
            RxSwitchState = new Dictionary<RxSwitch, FrontPort>() {
                { RxSwitch.Switch1, FrontPort.Port1 }
            };

            // These setters pulse real switches, so the block takes over a second. RxSwitch is set
            // before RxPort so that the RX switch is pulsed.
            TxPort = FrontPort.Port1;
            RxSwitch = RxSwitch.Switch1;
            RxPort = FrontPort.Port1;

            // RfOn writes the new value, so this pair leaves the LED on for about 100 ms and then
            // off.
            RfOn = true;
            Thread.Sleep(100);
            RfOn = false;
         }

        /// <summary>
        /// Selecting a TX port sets the direction line (low for Port1, high otherwise) and pulses
        /// the matching switch on both TX1 and TX2; any value other than Port1 takes the Port2
        /// path. The stored value changes only after all writes succeed, so a thrown DaqException
        /// leaves TxPort at its old value.
        /// </summary>
        public override FrontPort TxPort
        {
            get { return m_txPort; }
            set
            {
                lock (m_lock)
                {
                    if (value == FrontPort.Port1)
                    {
                        LED(m_txDirWriter, false);
                        Switch(m_tx1P1Writer);
                        Switch(m_tx2P1Writer);
                    }
                    else
                    {
                        LED(m_txDirWriter, true);
                        Switch(m_tx1P2Writer);
                        Switch(m_tx2P2Writer);
                    }
                    m_txPort = value;
                }
            }
        }

        public override FrontPort RxPort
        {
            get { return m_rxPort; }
            set
            {
                lock (m_lock)
                {
                    // Only Switch1 has switch lines here. For any other RxSwitch the direction
                    // line still changes and RxPort is updated, but no switch is pulsed and
                    // RxSwitchState is left as it was.
                    bool isAvailableSwitch = RxSwitch == RxSwitch.Switch1;

                    if (value == FrontPort.Port1)
                    {
                        LED(m_rxDirWriter, false);
                        if (isAvailableSwitch)
                        {
                            // The state entry is written before the pulse, so if Switch throws,
                            // RxSwitchState already reports the new port while RxPort keeps the
                            // old one.
                            RxSwitchState[RxSwitch] = FrontPort.Port1;
                            Switch(m_rxP1Writer);
                        }
                    }
                    else
                    {
                        LED(m_rxDirWriter, true);
                        if (isAvailableSwitch)
                        {
                            RxSwitchState[RxSwitch] = FrontPort.Port2;
                            Switch(m_rxP2Writer);
                        }
                    }

                    m_rxPort = value;
                }
            }
        }

        /// <summary>
        /// Reading always gives false; setting false is accepted and does nothing, while setting
        /// true throws.
        /// </summary>
        public override bool RtfPowerOn
        {
            get { return false; }
            set
            {
                if (value)
                {
                    throw new InvalidOperationException("RTF is not supported by BPIM (SI) instruments");
                }
            }
        }

        public override bool RfOn
        {
            get { return m_rfOn; }
            set
            {
                lock (m_lock)
                {
                    // This writes the new value before storing it, so the LED follows RfOn.
                    LED(m_rfOnWriter, value);
                    m_rfOn = value;
                }
            }
        }

        /// <summary>
        /// Writes a level to one line, trying up to three times with 100 ms between failures. Each
        /// failure is printed with its retry count, and after the third it logs and throws a
        /// DaqException carrying the last error message.
        /// </summary>
        private void LED(DigitalSingleChannelWriter writer, bool value)
        {
            int retryCount = 0;
            bool success = false;
            string errorMessage = "";
            while (!success && retryCount < 3)
            {
                try
                {
                    writer.WriteSingleSampleSingleLine(true, value);
                    success = true;
                }
                catch (DaqException ex)
                {
                    errorMessage = ex.Message;
                    Console.WriteLine("Error setting BPIM FE LED. Retry count: {0}. {1}", retryCount, ex);
                    success = false;
                    retryCount++;
                    Thread.Sleep(100);
                }
            }

            if (!success)
            {
                Log("Error updating BPIM FrontEnd LEDs.");
                throw new DaqException(errorMessage);
            }
        }

        /// <summary>
        /// Pulses a line low and back high, then waits for the recharge time. A failed attempt
        /// restarts the whole pulse, with up to three attempts and 100 ms between them, before it
        /// throws the same way LED does. A successful call takes at least 550 ms.
        /// </summary>
        private void Switch(DigitalSingleChannelWriter writer)
        {
            int retryCount = 0;
            bool success = false;
            string errorMessage = "";
            while (!success && (retryCount < 3))
            {
                try
                {
                    writer.WriteSingleSampleSingleLine(true, false);
                    Thread.Sleep(PULSE_TIME_ms);
                    writer.WriteSingleSampleSingleLine(true, true);
                    Thread.Sleep(RECHARGE_TIME_ms);
                    success = true;
                }
                catch (DaqException ex)
                {
                    errorMessage = ex.Message;
                    Console.WriteLine("Error setting BPIM FE switches. Retry count: {0}. {1}", retryCount, ex);
                    success = false;
                    retryCount++;
                    Thread.Sleep(100);
                }
            }
            if (!success)
            {
                Log("Error setting BPIM FrontEnd ports.");
                throw new DaqException(errorMessage);
            }
        }
        #endregion
    }
}
