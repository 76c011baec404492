/*
 * Builds a front end from a device Configuration file and drives its interface board switches
 * through an FTDI device in CBUS bit-bang mode. The constructor turns the file's low and high Rx
 * and Tx bands into a FrontEndConfiguration and then computes the supported products. Tx port, Rx
 * port and RTF power are held in fields, and SetInterfaceSwitches sends all three to the board in
 * one write. Setting a port only stores it, while setting RtfPowerOn triggers a write. With no
 * serial number there is no device and writes do nothing, which is how the manager loads a
 * configuration alone.
 */
namespace Gardezo.BpimCore.FrontEnd
{
    using System;
    using System.Threading;

    using Gardezo.FtdiSharp;
    using Gardezo.IqaCore;
    using Gardezo.Platform;
    using Gardezo.Platform.Pim;
    using Range = Gardezo.Platform.Range;

    public class IbaFrontEnd : AbstractFrontEnd
    {
        /// <summary>
        /// Null when no serial number is given; SetInterfaceSwitches then returns at once, so the
        /// object only carries configuration.
        /// </summary>
        private readonly FTUSB m_ftusb;
        /// <summary>
        /// Serialises access to the FTDI device among threads that set the switches.
        /// </summary>
        private readonly object m_usbLock = new object(); 

        /// <summary>
        /// Cached switch states; SetInterfaceSwitches sends all three together, so each must hold
        /// the wanted value before any write.
        /// </summary>
        private FrontPort m_txPort;

        private FrontPort m_rxPort;

        private bool m_rtfPowerOn;

        public IbaFrontEnd(string ibaConfigurationFileName, string deviceSerialNumber, ILogger logger = null)
        {
            if (!string.IsNullOrEmpty(deviceSerialNumber))
            {
                // Only the text before the first ':' becomes SerialNumber, while the full string
                // is used to find the device; e.g. "AB12:1" gives SerialNumber "AB12".
                SerialNumber = deviceSerialNumber.Split(':')[0];
                m_ftusb = FTUSB.CreateBySerialNumber(deviceSerialNumber);
            }

            m_logger = logger;

            // The device file is loaded into a separate Configuration and copied into a fresh
            // FrontEndConfiguration; only Model, BuildStandard and ForwardPimSupported are copied
            // directly.
            Configuration iba = new Configuration(ibaConfigurationFileName);
            Configuration = new FrontEndConfiguration();

            Configuration.Model = iba.Model;
            Configuration.BuildStandard = iba.BuildStandard;
            Configuration.ForwardPimSupported = iba.ForwardPimSupported;

            Calibration = new FrontEndCalibration();
            Calibration.SerialNumber = SerialNumber;

            if (!Range.IsNullOrEmpty(iba.Rx.LowBand_kHz))
            {
                FrontEndConfiguration.RxBand rxBand = GetRxBand(iba.Rx.LowBandName);
                // Each device port is added to the band once, skipping any the band already holds,
                // so ports are never duplicated.
                foreach (FrontPort port in iba.Ports)
                {
                    if (!rxBand.Ports.Contains(port))
                    {
                        rxBand.Ports.Add(port);
                    }
                }
                rxBand.FrequencyRange_kHz = iba.Rx.LowBand_kHz;
            }

            if (!Range.IsNullOrEmpty(iba.Rx.HighBand_kHz))
            {
                FrontEndConfiguration.RxBand rxBand = GetRxBand(iba.Rx.HighBandName);
                foreach (FrontPort port in iba.Ports)
                {
                    if (!rxBand.Ports.Contains(port))
                    {
                        rxBand.Ports.Add(port);
                    }
                }
                rxBand.FrequencyRange_kHz = iba.Rx.HighBand_kHz;
            }

            // Each transmitter's low and high ranges are filed under its TransmitterID, so the low
            // and high Tx bands can each end up with both Tx1 and Tx2 ranges, which
            // UpdateSupportedProducts needs.
            foreach (TransmitterID txrx in Enum.GetValues(typeof(TransmitterID)))
            {
                if (!Range.IsNullOrEmpty(iba.Tx.LowBand_kHz[txrx]))
                {
                    FrontEndConfiguration.TxBand txBand = GetTxBand(iba.Tx.LowBandName);
                    foreach (FrontPort port in iba.Ports)
                    {
                        if (!txBand.Ports.Contains(port))
                        {
                            txBand.Ports.Add(port);
                        }
                    }
                    txBand.FrequencyRange_kHz[txrx] = iba.Tx.LowBand_kHz[txrx];
                }

                if (!Range.IsNullOrEmpty(iba.Tx.HighBand_kHz[txrx]))
                {
                    FrontEndConfiguration.TxBand txBand = GetTxBand(iba.Tx.HighBandName);
                    foreach (FrontPort port in iba.Ports)
                    {
                        if (!txBand.Ports.Contains(port))
                        {
                            txBand.Ports.Add(port);
                        }
                    }
                    txBand.FrequencyRange_kHz[txrx] = iba.Tx.HighBand_kHz[txrx];
                }
            }
            // Runs after all bands are filled, since it computes Products from them.
            Configuration.UpdateSupportedProducts();

            // A device with several ports gets Switch1, starting on Port1, whose state RxPort
            // keeps current; a single-port device has no switch.
            if (iba.Ports.Count > 1)
            {
                RxSwitch = RxSwitch.Switch1;
                RxSwitchState = new System.Collections.Generic.Dictionary<RxSwitch, FrontPort> { { RxSwitch.Switch1, FrontPort.Port1 } };
            }
            else
            {
                RxSwitch = RxSwitch.None;
                RxSwitchState = new System.Collections.Generic.Dictionary<RxSwitch, FrontPort> { { RxSwitch.None, FrontPort.Port1 } };
            }

            m_txPort = FrontPort.Port1;
            m_rxPort = FrontPort.Port1;
            m_rtfPowerOn = false;

            // Sends the initial state to the board: Port1 for both ports and RTF power off.
            SetInterfaceSwitches();
        }

        private void SetInterfaceSwitches()
        {
            if (m_ftusb == null)
            {
                return;
            }

            // Allows up to three attempts, logging each failure and pausing 100 ms after it; only
            // FTDIException is retried, and other exceptions pass straight out.
            int count = 0;
            bool success = false;
            string lastError = "";

            while (!success && count < 3)
            {
                try
                {
                    lock (m_usbLock)
                    {
                        // Example: Tx on Port2, Rx on Port1 and RTF power on give 0xF0 | 0x01 |
                        // 0x08 = 0xF9.
                        byte bitMask = 0xF0;

                        if (m_txPort == FrontPort.Port2)
                        {
                            bitMask |= 0x01 /*PortTxMask*/;
                        }
                        if (m_rxPort == FrontPort.Port2)
                        {
                            bitMask |= 0x02 /*PortRxMask*/;
                        }
                        if (m_rtfPowerOn)
                        {
                            bitMask |= 0x08;
                        }

                        // An already open device is left open; otherwise it is opened, set and
                        // closed again, so the device ends in the open state it was found in.
                        if (m_ftusb.IsOpen())
                        {
                            Console.WriteLine("Setting iBA interface board switches. USB Open: TxPort - {0}, RxPort - {1}, RTF Power - {2}", m_txPort, m_rxPort, m_rtfPowerOn);

                            m_ftusb.SetBitMode(bitMask, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                        }
                        else
                        {
                            Console.WriteLine("Opening USB and setting iBA interface board switches: TxPort - {0}, RxPort - {1}, RTF Power - {2}", m_txPort, m_rxPort, m_rtfPowerOn);

                            m_ftusb.Open(1000);

                            m_ftusb.SetBitMode(bitMask, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);

                            m_ftusb.Close();
                        }
                        success = true;
                        // Returning from inside the lock ends the loop on the first success.
                        return;
                    }
                }
                catch (FTDIException e)
                {
                    lastError = e.Message;
                    success = false;
                    Console.WriteLine("Error setting IBA Interface board switches. Retry count: {0}. {1}", count, e);
                    ++count;
                    Thread.Sleep(100);
                }
            }
            if (success == false)
            {
                Log("Error setting IBA Interface board switches.");
                // After the third failure, the last FTDI error message is logged and thrown again
                // as a new FTDIException.
                throw new FTDIException(lastError);
            }
        }

        public override FrontPort TxPort
        {
            get
            {
                return m_txPort;
            }
            set
            {
                // Only stores the port; the board changes at the next SetInterfaceSwitches call,
                // which only the constructor and RtfPowerOn's setter make.
                m_txPort = value;
            }
        }

        public override FrontPort RxPort
        {
            get
            {
                return m_rxPort;
            }
            set
            {
                m_rxPort = value;

                if (RxSwitch == RxSwitch.Switch1)
                {
                    // With Switch1 in use, the switch state follows the Rx port so RxSwitchState
                    // and RxPort agree; the board itself is not written here.
                    RxSwitchState[RxSwitch] = value;
                }
            }
        }

        public override bool RtfPowerOn
        {
            get
            {
                return m_rtfPowerOn;
            }
            set
            {
                m_rtfPowerOn = value;
                // Sends the current Tx and Rx ports along with the new power state, so a port set
                // earlier reaches the board here.
                SetInterfaceSwitches();
            }
        }

        /// <summary>
        /// Stored only; nothing is sent to the device.
        /// </summary>
        public override bool RfOn { get; set; }
    }
}
