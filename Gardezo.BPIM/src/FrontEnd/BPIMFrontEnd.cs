/*
 * Drives a front end attached to a National Instruments DAQmx device through its digital I/O
 * lines. The constructor reads the model number and option lines from port0 and port1 once. It
 * then creates one writer per output line and sets the hardware to Tx Port1, Rx switch B on Port1
 * and RF off. After that, the TxPort, RxPort and RFOn setters act on the lines: direction and RF
 * lines are held at a level, while switch lines get a low pulse through Switch.
 * BPIMFrontEndManager.Refresh builds its configuration key from ModelID and CustomOption and looks
 * up calibration files by DeviceID, so all three must be set by the end of construction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using NationalInstruments.DAQmx;

namespace Gardezo.BPIM.FrontEnd
{
	public class BPIMFrontEnd : AbstractFrontEnd
	{
		/// <summary>
		/// Lists the names of the DAQmx devices on this machine. If the driver cannot be queried,
		/// the error is printed to the console and an empty array is returned, so callers such as
		/// BPIMFrontEndManager.Refresh see no devices.
		/// </summary>
		public static string[] Devices
		{
			get
			{
				string[] device_list = new string[0];
				try { device_list = DaqSystem.Local.Devices; } catch (Exception e) { Console.WriteLine("[BPIMFrontEnd] Unable to read device list. {0}", e); }
				return device_list;
			}
		}

        /// <summary>
        /// Holds the device serial number formatted as uppercase hex, or an empty string if the
        /// device could not be loaded.
        /// </summary>
        public string DeviceID { get; protected set; }
        public int ModelID { get; protected set;}

        /// <summary>
        /// Sets the length of the low pulse that actuates a switch and the wait after it, so each
        /// Switch call blocks for about 100 ms.
        /// </summary>
        private const int PULSE_TIME_ms = 50;
        private const int RECHARGE_TIME_ms = 50;
        private string m_device;

	    #region controls
		private DigitalSingleChannelWriter m_rxDirWriter;
	    private DigitalSingleChannelWriter m_rxP1Writer;
	    private DigitalSingleChannelWriter m_rxP2Writer;
	    private DigitalSingleChannelWriter m_txDirWriter;
	    private DigitalSingleChannelWriter m_tx1P1Writer;
	    private DigitalSingleChannelWriter m_tx1P2Writer;
	    private DigitalSingleChannelWriter m_tx2P1Writer;
	    private DigitalSingleChannelWriter m_tx2P2Writer;
	    private DigitalSingleChannelWriter m_rfOnWriter;
	    #endregion

	    private FrontPort m_txPort;
	    private FrontPort m_rxPort;
	    private bool m_rfOn;

		internal BPIMFrontEnd(string device, ILogger logger = null)
		{
		    m_device = device;
		    m_logger = logger;

            try
            {
                this.DeviceID = DaqSystem.Local.LoadDevice(m_device).SerialNumber.ToString("X");
            }
            catch(Exception e)
            {
                this.DeviceID = "";
                this.Log("[BPIMFrontEnd] Exception: {0}", e);
            }
			#region get model id

            {
                // Reads port0 once as a byte through a short-lived task, which is stopped and
                // disposed straight after the read.
                Task input_task = new Task();
                input_task.DIChannels.CreateChannel(m_device + "/port0", "ID", ChannelLineGrouping.OneChannelForAllLines);
                DigitalSingleChannelReader reader = new DigitalSingleChannelReader(input_task.Stream);
                // Inputs are inverted so that a line read low counts as a set bit; for example, a
                // raw read of 0xFA gives ModelID 5.
                int id = reader.ReadSingleSamplePortByte() ^ 0xff;
                this.ModelID = id;
                input_task.Stop();
                input_task.Dispose();
            }
		    #endregion

			#region get options
			{
			    Task input_task = new Task();
			    input_task.DIChannels.CreateChannel(m_device + "/port1", "Options", ChannelLineGrouping.OneChannelForAllLines);
			    DigitalSingleChannelReader reader = new DigitalSingleChannelReader(input_task.Stream);
			    int option_value = reader.ReadSingleSamplePortByte() ^ 0xff;
			    // CustomOption is bits 2 to 4 of the inverted port1 byte; for example, an inverted
			    // 0x14 gives (0x14 & 0x1c) >> 2 = 5.
			    this.CustomOption = (option_value & 0x1c) >> 2;
			    input_task.Stop();
			    input_task.Dispose();
			}

			{
			    Task input_task = new Task();
			    input_task.DIChannels.CreateChannel(m_device + "/port1/line5", "OptionD", ChannelLineGrouping.OneChannelForEachLine);
			    DigitalSingleChannelReader reader = new DigitalSingleChannelReader(input_task.Stream);
			    // The option lines on port1 are also active low, so a line read false sets the
			    // option to true.
			    OptionD = !reader.ReadSingleSampleSingleLine();
			    input_task.Stop();
			    input_task.Dispose();
			}

			{
			    Task input_task = new Task();
			    input_task.DIChannels.CreateChannel(m_device + "/port1/line6", "OptionB", ChannelLineGrouping.OneChannelForEachLine);
			    DigitalSingleChannelReader reader = new DigitalSingleChannelReader(input_task.Stream);
			    OptionB = !reader.ReadSingleSampleSingleLine();
			    input_task.Stop();
			    input_task.Dispose();
			}

			{
			    Task input_task = new Task();
			    input_task.DIChannels.CreateChannel(m_device + "/port1/line7", "OptionF", ChannelLineGrouping.OneChannelForEachLine);
			    DigitalSingleChannelReader reader = new DigitalSingleChannelReader(input_task.Stream);  
			    OptionF = !reader.ReadSingleSampleSingleLine();
			    input_task.Stop();
			    input_task.Dispose();
			}
			#endregion

			#region setup writers (port2, line desc
			{// rx output dir
                Task output_task = new Task();
                output_task.DOChannels.CreateChannel(m_device + "/port2/line0", "rxDir", ChannelLineGrouping.OneChannelForEachLine);
                // The direction line gets no write here; its first level comes when RxPort is
                // assigned at the end of the constructor.
                m_rxDirWriter = new DigitalSingleChannelWriter(output_task.Stream);
            }

            #region rx switches
			{// switch 1
                Task output_task = new Task();
                output_task.DOChannels.CreateChannel(m_device + "/port2/line1", "rxP1", ChannelLineGrouping.OneChannelForEachLine);
                m_rxP1Writer = new DigitalSingleChannelWriter(output_task.Stream);
                // Each switch line is driven to its idle high level before any pulse is sent to
                // it.
                m_rxP1Writer.WriteSingleSampleSingleLine(true, true);
            }

			{// switch 2
                Task output_task = new Task();
                output_task.DOChannels.CreateChannel(m_device + "/port2/line2", "rxP2", ChannelLineGrouping.OneChannelForEachLine);
                m_rxP2Writer = new DigitalSingleChannelWriter(output_task.Stream);
                m_rxP2Writer.WriteSingleSampleSingleLine(true, true);
            }
			#endregion

			#region tx output dirs
			{
                Task output_task = new Task();
                output_task.DOChannels.CreateChannel(m_device + "/port2/line3", "txDir", ChannelLineGrouping.OneChannelForEachLine);
                m_txDirWriter = new DigitalSingleChannelWriter(output_task.Stream);
            }
			#endregion

            #region tx switches
			{// switch 1
                Task output_task = new Task();
                output_task.DOChannels.CreateChannel(m_device + "/port2/line4", "tx1P1", ChannelLineGrouping.OneChannelForEachLine);
                m_tx1P1Writer = new DigitalSingleChannelWriter(output_task.Stream);
                m_tx1P1Writer.WriteSingleSampleSingleLine(true, true);
            }

			{// switch 2
                Task output_task = new Task();
                output_task.DOChannels.CreateChannel(m_device + "/port2/line5", "tx1P2", ChannelLineGrouping.OneChannelForEachLine);
                m_tx1P2Writer = new DigitalSingleChannelWriter(output_task.Stream);
                m_tx1P2Writer.WriteSingleSampleSingleLine(true, true);
            }
            #endregion
		    #endregion

		    #region setup writers alt port names
		    #region tx switches
            {// switch 1
                Task output_task = new Task();
                output_task.DOChannels.CreateChannel(m_device + "/port1/line0", "tx2P1", ChannelLineGrouping.OneChannelForEachLine);
		        m_tx2P1Writer = new DigitalSingleChannelWriter(output_task.Stream);
		        m_tx2P1Writer.WriteSingleSampleSingleLine(true, true);
		    }
            {// switch 2
                Task output_task = new Task();
                output_task.DOChannels.CreateChannel(m_device + "/port1/line1", "tx2P2", ChannelLineGrouping.OneChannelForEachLine);
		        m_tx2P2Writer = new DigitalSingleChannelWriter(output_task.Stream);
		        m_tx2P2Writer.WriteSingleSampleSingleLine(true, true);
		    }
		    #endregion
		    #endregion

            #region general controls
			{
			    // RF On
                Task output_task = new Task();
                output_task.DOChannels.CreateChannel(m_device + "/port2/line7", "rfOn", ChannelLineGrouping.OneChannelForEachLine);
                m_rfOnWriter = new DigitalSingleChannelWriter(output_task.Stream);
            }
            #endregion

			#region set initial state
            // RxSwitchState must have an entry for switch B before RxPort is assigned, because the
            // RxPort setter writes that entry when RxSwitch is B.
            this.RxSwitchState = new Dictionary<RxSwitch, FrontPort>() { { RxSwitch.B, FrontPort.Port1 } };

			// set ourselves up initial state 
			this.TxPort = FrontPort.Port1;
		    // RxSwitch must be set before RxPort, because the RxPort setter reads it to decide
		    // whether to pulse the rx switch.
		    this.RxSwitch = RxSwitch.B;
		    this.RxPort = FrontPort.Port1;
		    // RFOn writes the new value, so setting it on then off leaves the line in the
		    // intended off state.
		    this.RFOn = true;
		    this.RFOn = false;
			#endregion
		}

	    #region implementation of PC hardware control
	    /// <summary>
	    /// Port1 sets the tx direction line low and pulses the P1 switch of both transmitters, and
	    /// any other value sets the line high and pulses the P2 switches. Each assignment blocks
	    /// for about 200 ms because of the two pulses, even when the port does not change.
	    /// </summary>
	    public override FrontPort TxPort
		{
		    get { return m_txPort; }
		    set
		    {
		        if (value == FrontPort.Port1)
		        {
		            this.LED(m_txDirWriter, false);
		            this.Switch(m_tx1P1Writer);
		            this.Switch(m_tx2P1Writer);
		        }
		        else
		        {
		            this.LED(m_txDirWriter, true);
		            this.Switch(m_tx1P2Writer);
		            this.Switch(m_tx2P2Writer);
		        }
		        // The port is stored only after the hardware writes, so if a DAQmx write throws,
		        // the getter keeps returning the previous port.
		        m_txPort = value;
            }
		}

		public override FrontPort RxPort
		{
				get { return m_rxPort; }
				set 
				{
				    // The rx switch is pulsed and its state recorded only for switch B; for any
				    // other switch only the direction line changes.
				    bool single_rx_switch = (this.RxSwitch == RxSwitch.B);

				    if (value == FrontPort.Port1)
				    {
				        this.LED(m_rxDirWriter, false);
                        if (single_rx_switch)
				        {
                            RxSwitchState[this.RxSwitch] = FrontPort.Port1;
                            this.Switch(m_rxP1Writer);
				        }
				    }
				    else
				    {
				        this.LED(m_rxDirWriter, true);
				        if (single_rx_switch)
				        {
				            RxSwitchState[this.RxSwitch] = FrontPort.Port2;
				            this.Switch(m_rxP2Writer);
				        }
				    }
				    m_rxPort = value;
				}
		}

		/// <summary>
		/// This front end has no RTF power control: the getter always returns false, assigning
		/// false does nothing, and assigning true throws InvalidOperationException.
		/// </summary>
		public override bool RTFPowerOn
		{
				get { return false; }
				set { if (value == true) throw new InvalidOperationException(); }
		}

		public override bool RFOn
		{
				get { return m_rfOn; }
				set 
				{ 
					// The line receives the new value.
					this.LED(m_rfOnWriter, value);
					m_rfOn = value;
				}
		}
		#endregion

		#region utility functions
		/// <summary>
		/// Holds a line at a steady level and is used for the direction and RF lines, unlike the
		/// pulsed switch lines.
		/// </summary>
		private void LED(DigitalSingleChannelWriter writer, bool value)
		{
			writer.WriteSingleSampleSingleLine(true, value);
		}

		/// <summary>
		/// Drives the line low for PULSE_TIME_ms, returns it high and then waits RECHARGE_TIME_ms,
		/// blocking the calling thread throughout.
		/// </summary>
		private void Switch(DigitalSingleChannelWriter writer)
		{
		    writer.WriteSingleSampleSingleLine(true, false);
		    Thread.Sleep(PULSE_TIME_ms);
		    writer.WriteSingleSampleSingleLine(true, true);
		    Thread.Sleep(RECHARGE_TIME_ms);
		}
		#endregion
	}
}
