/*
 * Represents a front end reached through an FTDI USB interface board, whose band layout comes from
 * a cable configuration file rather than from hardware reads. The constructor copies the cable's
 * model, ports and rx/tx frequency ranges into a FrontEndConfiguration, creating bands as needed
 * through GetRxBand and GetTxBand, and then picks the rx switch from the port count. Setting
 * TxPort, RxPort or RTFPowerOn stores the value and calls SetInterfaceSwitches, which writes all
 * three states to the board as one byte under a lock.
 */
using System;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.IQACore;
using Gardezo.FTDISharp;

namespace Gardezo.BPIM.FrontEnd
{
	public class IBAFrontEnd : AbstractFrontEnd
	{
		#region ctor
		public IBAFrontEnd(string ibaConfigurationFileName, string deviceSerialNumber, ILogger logger = null)
		{
			// Split out Device Serial (Device:BusNumber)
			this.SerialNumber = deviceSerialNumber.Split(':')[0];
			
			m_ftusb = FTUSB.CreateBySerialNumber(deviceSerialNumber);
			m_logger = logger;
			m_usbLock = new object();

            Configuration iba_cable_cfg = new Configuration(ibaConfigurationFileName);
            this.Configuration = new FrontEndConfiguration();
            this.Configuration.Model = iba_cable_cfg.Model;
		    this.Calibration = new FrontEndCalibration();
            this.Calibration.SerialNumber = this.SerialNumber;

			// A band is created only when the cable defines a non-empty range for it; the cable's
			// ports are appended without duplicates, and the range replaces any earlier one.
			if (!Range.IsNullOrEmpty(iba_cable_cfg.Rx.LowBand_kHz))
			{
				var rx_low_band = GetRxBand(iba_cable_cfg.Rx.LowBandName);
				foreach(FrontPort port in iba_cable_cfg.Ports)
				{
					if(!rx_low_band.Ports.Contains(port))
						rx_low_band.Ports.Add(port);
				}

				rx_low_band.FrequencyRange_kHz = iba_cable_cfg.Rx.LowBand_kHz;
			}

			if (!Range.IsNullOrEmpty(iba_cable_cfg.Rx.HighBand_kHz))
			{
				var rx_high_band = GetRxBand(iba_cable_cfg.Rx.HighBandName);
				foreach (FrontPort port in iba_cable_cfg.Ports)
				{
					if (!rx_high_band.Ports.Contains(port))
						rx_high_band.Ports.Add(port);
				}

				rx_high_band.FrequencyRange_kHz = iba_cable_cfg.Rx.HighBand_kHz;
			}

            // Tx ranges are kept per transmitter, so one band can collect a separate range for
            // each TransmitterID the cable defines.
            foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
			{
                if (!Range.IsNullOrEmpty(iba_cable_cfg.Tx.LowBand_kHz[id]))
				{
					var tx_low_band = GetTxBand(iba_cable_cfg.Tx.LowBandName);
					foreach (FrontPort port in iba_cable_cfg.Ports)
					{
						if (!tx_low_band.Ports.Contains(port))
							tx_low_band.Ports.Add(port);
					}

					tx_low_band.FrequencyRange_kHz[id] = iba_cable_cfg.Tx.LowBand_kHz[id];
				}

				if (!Range.IsNullOrEmpty(iba_cable_cfg.Tx.HighBand_kHz[id]))
				{
					var tx_high_band = GetTxBand(iba_cable_cfg.Tx.HighBandName);
					foreach (FrontPort port in iba_cable_cfg.Ports)
					{
						if (!tx_high_band.Ports.Contains(port))
							tx_high_band.Ports.Add(port);
					}

					tx_high_band.FrequencyRange_kHz[id] = iba_cable_cfg.Tx.HighBand_kHz[id];
				}
			}

			this.GetSupportedProducts();

			// RxSwitch and RxSwitchState are set before RxPort is assigned, because the RxPort
			// setter writes RxSwitchState when the switch is B.
			if (iba_cable_cfg.Ports.Count > 1)
			{
				this.RxSwitch = RxSwitch.B;
				this.RxSwitchState = new System.Collections.Generic.Dictionary<RxSwitch, FrontPort>() { { RxSwitch.B, FrontPort.Port1 } };

			}
			else
			{
				this.RxSwitch = RxSwitch.A;
				this.RxSwitchState = new System.Collections.Generic.Dictionary<RxSwitch, FrontPort>() { { RxSwitch.A, FrontPort.Port1 } };
			}
			
			// Each of these three assignments sends the full switch byte to the board, so
			// construction writes to the device three times.
			this.TxPort = FrontPort.Port1;
			this.RxPort = FrontPort.Port1;
            this.RTFPowerOn = false;
		}
		#endregion

		#region utility functions

		#region config
		/// <summary>
		/// Returns the named rx band, first adding a new one with Port1 and switch A if it is
		/// absent; GetTxBand does the same for tx bands with Port1.
		/// </summary>
		private FrontEndConfiguration.RxBand GetRxBand(string name)
		{
			FrontEndConfiguration.RxBand rx_band;
			if (!this.Configuration.RxBands.TryGetValue(name, out rx_band))
			{
				rx_band = new FrontEndConfiguration.RxBand();
				rx_band.Ports.Add(FrontPort.Port1);
				rx_band.Switch = RxSwitch.A;
				this.Configuration.RxBands.Add(name, rx_band);
			}
			return rx_band;
		}

		private FrontEndConfiguration.TxBand GetTxBand(string name)
		{
			FrontEndConfiguration.TxBand tx_band;
			if (!this.Configuration.TxBands.TryGetValue(name, out tx_band))
			{
				tx_band = new FrontEndConfiguration.TxBand();
				tx_band.Ports.Add(FrontPort.Port1);
				this.Configuration.TxBands.Add(name, tx_band);
			}
			return tx_band;
		}
		#endregion

		#region IBA Interface Comms
		private FTUSB m_ftusb;
		private object m_usbLock;

		private void SetInterfaceSwitches()
		{
			try
			{
				lock (m_usbLock)
				{
					// The upper four bits are always set, and bit 0 marks Tx on Port2, bit 1 marks
					// Rx on Port2 and bit 3 marks RTF power; for example, Tx Port2, Rx Port1 and
					// RTF on gives 0xF9.
					byte output_switch_states = 0xF0;
					if (m_txPort == FrontPort.Port2) output_switch_states |= (1 << 0);
					if (m_rxPort == FrontPort.Port2) output_switch_states |= (1 << 1);
					if (m_rtfPowerOn) output_switch_states |= (1 << 3);

                    Console.WriteLine("Setting iBA interface board switches: TxPort - {0}, RxPort - {1}, RTF Power - {2}", m_txPort, m_rxPort, m_rtfPowerOn);

					// If the device is already open it is written to directly; otherwise it is
					// opened only for this write and closed again.
					if (m_ftusb.IsOpen())
					{
						m_ftusb.SetBitMode(output_switch_states, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
					}
					else
					{
						m_ftusb.Open(1000);
						m_ftusb.SetBitMode(output_switch_states, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
						m_ftusb.Close();
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are logged rather than thrown, and the setters store their value before
				// calling here, so a getter can report a state the board never received.
				this.Log("Error setting IBA Interface board switches. {0}", ex);

			}
		}

		#endregion
		#endregion

		#region implement IFrontEnd
		FrontPort m_txPort;
		public override FrontPort TxPort
		{
			get
			{
				return m_txPort;
			}

			set
			{
				m_txPort = value;
				SetInterfaceSwitches();
			}
		}

		FrontPort m_rxPort;
		public override FrontPort RxPort
		{
			get
			{
				return m_rxPort;
			}

			set
			{
				m_rxPort = value;
				if (this.RxSwitch == RxSwitch.B) 
				{
					this.RxSwitchState[this.RxSwitch] = value;
				}
				SetInterfaceSwitches();
			}
		}

		bool m_rtfPowerOn;
		public override bool RTFPowerOn
		{
			get
			{
				return m_rtfPowerOn;
			}

			set
			{
				m_rtfPowerOn = value;
				SetInterfaceSwitches();
			}
		}


		#endregion

        /// <summary>
        /// RFOn only holds a value; nothing is sent to the board for it.
        /// </summary>
        public override bool RFOn { get; set; }
	}
}
