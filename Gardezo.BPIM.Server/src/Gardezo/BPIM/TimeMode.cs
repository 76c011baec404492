/*
 * Runs a PIM-versus-time measurement. Configure checks the active state's tones, ports, powers and
 * cable losses against the front end and builds one Measurement per IM product that lands in a
 * usable Rx band. For a single product it listens to the transceiver's PimUpdated event; for
 * several it builds a MultiSweep and listens to the sweeper's Result event. OnPimUpdated and
 * OnSweepResult stamp each point with seconds since the first point, write it into a ring-buffer
 * slot given by m_pointIndex, track the peak and raise OnMeasurement with only the changed data.
 * In Factory use, sweeping restarts by itself; otherwise Trigger starts a run and the result is
 * marked Finished. m_lock guards the sweep state shared by the public calls and the event
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace Gardezo.BPIM
{
	internal class TimeMode : Mode
	{
		/// <summary>
		/// m_pointIndex starts as an empty array, so the index-clearing loop in Reset does nothing
		/// until Configure has sized it.
		/// </summary>
		public TimeMode(Instrument instrument) : base(ModeID.Time, instrument)
		{
			m_pointIndex = new int[0];
		}

		#region Public Methods

		/// <summary>
		/// Makes sure both transmitters are powered, subscribes to sweep results and enables the
		/// synthesizers before reconfiguring from the stored state. Deactivate removes the Result
		/// subscription added here.
		/// </summary>
		public override void Activate()
		{
			if (Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].State == Mirotix.IQACore.TxState.Off || Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].State == Mirotix.IQACore.TxState.Off)
				Instrument.PowerAndBiasTransmitters();

			Instrument.BPIM.Transceiver.Sweeper.Result += OnSweepResult;
			lock (m_lock)
			{
				this.Instrument.BPIM.Transceiver.EnableSynths(true);
			}

			// Reconfigure the mode using our existing state
			ModeConfigurationResult result = Configure();
			// m_resettingState is true only while the ResetState call below runs. A Configure
			// failure at that point is reported as an error notification instead of starting
			// another reset.
			if (!result.Configured && m_resettingState)
			{
				Instrument.AddNotification(null, new Notification(NotificationType.Error, "Unable to activate Time Mode",
					"Invalid Default State File", String.Format("{0}", result.ConfigurationErrorMessage)));
			}
			// A first failure resets the instrument state once. The flag is raised around the call
			// and cleared afterwards.
			if (!result.Configured && !m_resettingState)
			{
				m_resettingState = true;
				Console.WriteLine(String.Format("Resetting State. Failed to configure when activating Time mode.  {0}", result.ConfigurationErrorMessage));
				Instrument.ResetState(null);
				m_resettingState = false;
			}
			// Whatever the configuration outcome, the mode starts unpaused with both transmitters
			// off and cleared data and peaks. The saved On flags are cleared so a Resume without a
			// Pause leaves the transmitters off.
			SweepProgress = 0;
			SetTxOff();
			Reset();
			ResetPeaks();
			m_tx1On = false;
			m_tx2On = false;
			
			Paused = false;
		}

		public override void Deactivate()
		{
			Instrument.BPIM.Transceiver.Sweeper.Result -= OnSweepResult;	//NOTE: StopSweeping also removes the PIM handler
			Instrument.BPIM.Transceiver.PimUpdated -= OnPimUpdated;     //However, it has to be removed above in case we are not sweeping
			// Transmitters are switched off before the sweeper is stopped under the lock.
			SetTxOff();
			lock (m_lock)
			{
				StopSweeping();
			}
		}

		/// <summary>
		/// Sends clients a data set that keeps only the current metadata. Clearing m_startTime_ms
		/// makes the next stored point appear at 0 s. Only Factory use restarts sweeping here and
		/// keeps the old peaks; in other uses the sweep stays stopped until Trigger is called.
		/// </summary>
		public override void Reset()
		{
			MeasurementData data = new MeasurementData(true);

			lock (m_lock)
			{
				StopSweeping();
				
				data.Metadata = m_data.Metadata;

				// Reset start time (make the first measurement appear at 0 sec)
				m_startTime_ms = null;

				if (Instrument.Use == Use.Factory)
				{
					data.Peak = new Dictionary<Product, MeasurementPoint>(m_data.Peak);

					// Reset sweep-specific PIM Indices
					for (int i = 0; i < m_pointIndex.Length; i++)
						m_pointIndex[i] = 0;

					// Restart sweeping
					StartSweeping();
				}
			}

			// Notify clients of measurement data
			OnMeasurement(new MeasurementEventArgs(ModeID, data, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
		}

		/// <summary>
		/// Sends a data set in which every product currently in m_data.Peak maps to null. Null is
		/// the value both result handlers check for before accepting any new point as the peak.
		/// </summary>
		public override void ResetPeaks()
		{
			MeasurementData data = new MeasurementData(false);
			lock (m_lock)
			{
				foreach (var product in m_data.Peak)
				{
					data.Peak[product.Key] = null;
				}
			}
			OnMeasurement(new MeasurementEventArgs(ModeID, data, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
		}

		/// <summary>
		/// Only valid in Production use and after a successful Configure; otherwise it throws. Each
		/// call starts one run: a single-product run ends after one PimUpdated reading, and a sweep
		/// ends with Finished set in OnSweepResult.
		/// </summary>
		public override void Trigger()
		{
			Stopwatch sw = new Stopwatch();
			sw.Restart();
			Console.WriteLine("[TimeMode] SetTrigger start. {0}", DateTime.Now.ToLongTimeString());
			if (Instrument.Use != Use.Production)
				throw new InvalidOperationException("Mode must be successfully configured for production use before Trigger can be called.");

			if (!ConfigurationStatus.Configured)
				throw new InvalidOperationException(String.Format("Mode must be successfully configured for production use before Trigger can be called. {0}", ConfigurationStatus.ConfigurationErrorMessage));


			// Removing before adding leaves exactly one PimUpdated subscription, however many
			// times Trigger is called.
			if (m_singleImMode)
			{
				Instrument.BPIM.Transceiver.PimUpdated -= OnPimUpdated;
				Instrument.BPIM.Transceiver.PimUpdated += OnPimUpdated;
			}

			lock (m_lock)
			{
				// Restart sweeping
				StartSweeping();
			}
			Console.WriteLine("[TimeMode] SetTrigger exit. {0}", sw.ElapsedMilliseconds);
		}

		/// <summary>
		/// The transmitters' On states are read before they are switched off, so ResumeMeasurements
		/// can restore them.
		/// </summary>
		public override void PauseMeasurements()
		{
			m_tx1On = Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].On;
			m_tx2On = Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].On;
			Console.WriteLine("[TimeMode] PauseMeasurements");
			lock (m_lock)
			{
				// Stopping sweeping
				SetTxOff();
				StopSweeping();
			}
			Paused = true;
		}

		/// <summary>
		/// Restores the On states saved by PauseMeasurements and restarts sweeping. StartSweeping
		/// does nothing if the mode is unconfigured or the sweeper is already running.
		/// </summary>
		public override void ResumeMeasurements()
		{
			Console.WriteLine("[TimeMode] PauseMeasurements");
			lock (m_lock)
			{
				this.Instrument.SetTxOn(null, TransmitterID.Tx1, m_tx1On);
				this.Instrument.SetTxOn(null, TransmitterID.Tx2, m_tx2On);
				StartSweeping();
			}
			Paused = false;
		}

		/// <summary>
		/// Writes one CSV file per product in m_data.Points into a Reports folder under the user's
		/// Personal special folder, named after the instrument ID and model. The folder is created
		/// if missing. Products with no points produce no file. All files from one call share the
		/// same timestamp and differ only by product name.
		/// </summary>
		public override void ExportPlotData(string pimUnits)
		{
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
			  "Gardezo", "PIM Server", "Reports", $"{Instrument.ID}-{Instrument.BPIM.Model}");
			Directory.CreateDirectory(path);

			string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

			Unit pimUnit;
			// The comparison is case-sensitive: "dBc" selects dBc, while "dbc", null or any other
			// string gives dBm.
			if (pimUnits == "dBc")
				pimUnit = Unit.dBc;
			else
				pimUnit = Unit.dBm;

			lock (m_lock)
			{
				foreach (var product in m_data.Points)
				{
					string prodName = m_data.Metadata[product.Key].Product.ToString();
					var plotData = new PlotData();
					// Keying the SortedList by X orders points by time whatever their ring-buffer
					// order. When two points share an X, the first is kept and the second is only
					// logged.
					var sortedData = new SortedList<double, ComplexNumber>();

					if (product.Value.Items.Count >= 1)
					{
						// The maximum is seeded from the first item, so a trace whose values are
						// all negative still gets a real peak.
						PointD maxPoint = new PointD(product.Value.Items[0].X, product.Value.Items[0].Y);
						foreach (var point in product.Value.Items)
						{
							ComplexNumber val;
							if (sortedData.TryGetValue(point.X, out val))
								Console.WriteLine("Duplicate Swept PIM value: X - {0}, Y - {1}", point.X, val);
							else
								sortedData.Add(point.X, new ComplexNumber(Units.Convert(pimUnit, point.Y, Unit.dBm,
									Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm,
									Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm), 0));
							// The peak is found on the raw dBm values and converted like the
							// trace when the marker is made.
							if (point.Y > maxPoint.Y)
							{
								maxPoint.X = point.X;
								maxPoint.Y = point.Y;
							}
						}

						// Builds a single trace from the converted points, with one Peak marker
						// and an empty limits list.
						TraceData trace = new TraceData(Gardezo.Platform.MeasurementType.TIMEPIM, Unit.min, pimUnit, sortedData, new SortedList<double, ComplexNumber>(), true, true,
							Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm,
							Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm);

						var markers = new List<Marker>
						{
							new Marker("Peak") { Type = MarkerType.Value, X = maxPoint.X, Y = Units.Convert(pimUnit, maxPoint.Y, Unit.dBm,
								Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm,
								Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm) }
						};
						var limits = new List<PowerMeasurement>();
						plotData.Traces.Add(new Gardezo.Platform.Plots.Trace(trace, markers, limits));

						string data = plotData.ToCsv();
						string filename = $"PIMvsTime_{timestamp} - {prodName}.csv";
						File.WriteAllText(Path.Combine(path, filename), data);
					}
				}
			}
		}

		/// <summary>
		/// Checks a proposed ModeConfiguration without touching the hardware and returns at the
		/// first problem. The checks run in this order: tone frequencies present, one Tx port,
		/// powers present, Tx cable loss, power plus loss in range, tones inside bands, products in
		/// Rx bands without spurs, one Rx port, Rx cable loss. Configured becomes true only when at
		/// least one product lands in a usable Rx band.
		/// </summary>
		public override ModeConfigurationResult ValidateConfiguration(ModeConfiguration m)
		{
			ModeConfigurationResult result = new ModeConfigurationResult();

			// Check Tx
			FrontPort tx1Port = m.TxPorts.Values.First();
			FrontPort rxPort = m.RxPorts.Values.First();
			var txBands = Instrument.BPIM.FrontEnd.Configuration.TxBands;
			bool tx1BandFound = false;
			bool tx2BandFound = false;
			var tx1Bands = new List<Range>();
			var tx2Bands = new List<Range>();
			var txPortList = new List<FrontPort>();
			var rxPortList = new List<FrontPort>();
			if (m.Tx1Freq_kHz == null || m.Tx2Freq_kHz == null)
			{
				result.Configured = false;
				result.ConfigurationErrorMessage = "Both Tone1 and Tone2 need to have a frequency value selected";
				return result;
			}
			// Each TxPorts entry pairs a band key with a port. A tone counts as found only when it
			// falls in the band whose key matches the entry, and that entry's port is recorded
			// once. For example, tone 1 in band A and tone 2 in band B, with both bands mapped to
			// the same port, give one port; mapped to different ports, they give two.
			foreach (var txPortEntry in m.TxPorts)
			{
				foreach (var txBand in txBands)
				{
					if (txBand.Value.Ports.Contains(txPortEntry.Value))
					{
						// Every band reachable from a selected port contributes its range to the
						// error text, even if no tone falls in it.
						tx1Bands.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1]);
						tx2Bands.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2]);
						if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(m.Tx1Freq_kHz.Value))
						{
							if (txBand.Key == txPortEntry.Key)
								tx1BandFound = true;
							if (txBand.Key == txPortEntry.Key && !txPortList.Contains(txPortEntry.Value))
							{
								txPortList.Add(txPortEntry.Value);
								tx1Port = txPortEntry.Value;
							}

						}
						if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(m.Tx2Freq_kHz.Value))
						{
							if (txBand.Key == txPortEntry.Key)
								tx2BandFound = true;
							if (txBand.Key == txPortEntry.Key && !txPortList.Contains(txPortEntry.Value))
							{
								txPortList.Add(txPortEntry.Value);
								tx1Port = txPortEntry.Value;
							}

						}
					}
				}
			}
			// Zero matching ports also fails here, so the tone band checks below are reached only
			// when exactly one port matched.
			if (txPortList.Count != 1)
			{
				result.Configured = false;
				result.ConfigurationErrorMessage = "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
				return result;
			}

			if (m.Tx1Power_dBm == null || m.Tx2Power_dBm == null)
			{
				result.Configured = false;
				result.ConfigurationErrorMessage = "Both Tone1 and Tone2 need to have a transmit power value selected";
				return result;
			}
			if (m.TestPortCableLosses_dB == null || !m.TestPortCableLosses_dB.ContainsKey(tx1Port))
			{
				result.Configured = false;
				result.ConfigurationErrorMessage = "A Test Port cable loss value is required for Tx port";
				return result;
			}

			// Power plus the Tx port's cable loss must lie in the first configured band's Tx power
			// range. For example, 43 dBm with 0.5 dB loss is checked as 43.5 dBm.
			if (!this.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains((m.Tx1Power_dBm.Value + m.TestPortCableLosses_dB[tx1Port])) ||
				 !this.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains((m.Tx2Power_dBm.Value + m.TestPortCableLosses_dB[tx1Port])))
			{
				result.Configured = false;
				// The message reports the higher of the two tone powers. For example, 40 and 43
				// dBm report 43, shown against the Tx1 range.
				var errorCreatingPower = (m.Tx1Power_dBm.Value > m.Tx2Power_dBm.Value) ? m.Tx1Power_dBm.Value : m.Tx2Power_dBm.Value;
				result.ConfigurationErrorMessage = String.Format("Transmit power ({0}dBm) plus test port cable loss ({1}dB) is outside the valid range of {2}dBm", errorCreatingPower, m.TestPortCableLosses_dB[tx1Port], this.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm);
				return result;
			}

			if (!tx1BandFound)
			{
				var availBands = new StringBuilder();
				foreach (var t in tx1Bands)
					availBands.Append(t.ToString()).Append("kHz, ");
				// Trimming removes the trailing ", " appended after the last range.
				string bandList = availBands.ToString().TrimEnd(new[] {',', ' '});

				var msg = "The selected Tone 1 frequency {0} does not fall in the available transmitter bands {1}";
				var errorMessage = String.Format(msg, m.Tx1Freq_kHz.Value, bandList);
				result.Configured = false;
				result.ConfigurationErrorMessage = errorMessage;
				return result;
			}
			if (!tx2BandFound)
			{
				var availBands = new StringBuilder();
				foreach (var t in tx2Bands)
					availBands.Append(t.ToString()).Append("kHz, ");
				string bandList = availBands.ToString().TrimEnd(new[] {',', ' '});

				var msg = "The selected Tone 2 frequency {0} does not fall in the available transmitter bands {1}";
				var errorMessage = String.Format(msg, m.Tx2Freq_kHz.Value, bandList);
				result.Configured = false;
				result.ConfigurationErrorMessage = errorMessage;
				return result;
			}

			// Check PIM Products for valid Rx frequencies
			foreach (var pim in m.Products)
			{
				if (pim == null)
					continue;

				double rxFreq_kHz = pim.GetRxFrequency_kHz(m.Tx1Freq_kHz.Value, m.Tx2Freq_kHz.Value);

				foreach (var rxBand in Instrument.BPIM.FrontEnd.Configuration.RxBands)
				{
					if (rxBand.Value.FrequencyRange_kHz.Contains(rxFreq_kHz) && m.RxPorts.TryGetValue(rxBand.Key, out FrontPort bandRxPort) && rxBand.Value.Ports.Contains(bandRxPort))
					{
						rxPort = bandRxPort;
						if (!rxPortList.Contains(rxPort))
							rxPortList.Add(rxPort);
						result.Configured = true;
						// A spur at any product's Rx frequency rejects the whole configuration,
						// even after earlier products matched.
						if (Instrument.BPIM.Transceiver.IsSpurGenerated(m.Tx1Freq_kHz.Value, m.Tx2Freq_kHz.Value, rxFreq_kHz))
						{
							result.Configured = false;
							result.ConfigurationErrorMessage = String.Format("A Spur is generated at {0}. Please change one of the transmitter frequencies by +/- 100kHz", pim.ToString());
							return result;
						}
						break;
					}
				}
			}
			// More than one distinct Rx port fails. With none, rxPort keeps its default and the
			// checks below decide the result.
			if (rxPortList.Count > 1)
			{
				result.Configured = false;
				result.ConfigurationErrorMessage = "Only one receive port can be used in a measurement. Please ensure all active receive bands are set to the same port";
				return result;
			}


			if (m.TestPortCableLosses_dB == null || !m.TestPortCableLosses_dB.ContainsKey(rxPort))
			{
				result.Configured = false;
				result.ConfigurationErrorMessage = "A Test Port cable loss value is required for Rx port";
				return result;
			}
			// Configured is still false here only when no product found a usable Rx band.
			if (!result.Configured)
				result.ConfigurationErrorMessage = "No valid measurements were generated";

			return result;
		}
		#endregion

		#region Protected Methods

		/// <summary>
		/// Applies the live state: State in Factory use, ProductionState otherwise. It repeats the
		/// checks of ValidateConfiguration and pushes powers, losses, ports and frequencies to the
		/// hardware, so a sweep is stopped first. Early failures set ConfigurationStatus and return
		/// without raising OnMeasurement. The single-product path raises its own measurement; the
		/// multi-product path falls through to the one at the end.
		/// </summary>
		protected override ModeConfigurationResult Configure()
		{
			ModeConfigurationResult result = new ModeConfigurationResult();
			MeasurementData data = new MeasurementData(true);
			BPIMState state;
			lock (m_lock)
			{
				state = (this.Instrument.Use == Use.Factory) ? this.Instrument.State : this.Instrument.ProductionState;
				// Stop any active sweep
				StopSweeping();

				// Get state values
				BPIMState.TxState tx1 = state.Tx[TransmitterID.Tx1];
				BPIMState.TxState tx2 = state.Tx[TransmitterID.Tx2];

				var pimList = new List<Measurement>();
				FrontPort txPort = state.TxPorts.Values.First();
				FrontPort rxPort = state.RxPorts.Values.First();
				var txPortList = new List<FrontPort>();

				var txBands = Instrument.BPIM.FrontEnd.Configuration.TxBands;
				bool tx1BandFound = false;
				bool tx2BandFound = false;
				var tx1Bands = new List<Range>();
				var tx2Bands = new List<Range>();
				foreach (var txPortEntry in state.TxPorts)
				{
					foreach (var txBand in txBands)
					{
						if (txBand.Value.Ports.Contains(txPortEntry.Value))
						{
							if (!tx1Bands.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1]))
								tx1Bands.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1]);
							if(!tx2Bands.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2]))
								tx2Bands.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2]);
							if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(tx1.Frequency_kHz))
							{
								if (txBand.Key == txPortEntry.Key)
									tx1BandFound = true;
								if (txBand.Key == txPortEntry.Key && !txPortList.Contains(txPortEntry.Value))
								{
									txPortList.Add(txPortEntry.Value);
									txPort = txPortEntry.Value;
								}
							}
							if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(tx2.Frequency_kHz))
							{
								if (txBand.Key == txPortEntry.Key)
									tx2BandFound = true;
								if (txBand.Key == txPortEntry.Key && !txPortList.Contains(txPortEntry.Value))
								{
									txPortList.Add(txPortEntry.Value);
									txPort = txPortEntry.Value;
								}
							}
						}
					}
				}
				// Unlike ValidateConfiguration, zero matching ports passes this check. That case
				// leaves both band flags false and fails further down, after powers and losses
				// have been written.
				if (txPortList.Count > 1)
				{
					result.Configured = false;
					result.ConfigurationErrorMessage = "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
					ConfigurationStatus = result;
					return result;
				}
				double portCableLoss;
					// A missing cable loss is stored in the state as 0, so the indexer lookups
					// that follow cannot miss.
					if (!state.TestPortCableLosses_dB.TryGetValue(txPort, out portCableLoss))
						state.TestPortCableLosses_dB[txPort] = 0;
					if (!this.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains((tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort])) ||
						!this.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains((tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort])))
					{
						result.Configured = false;
						var errorCreatingPower = (tx1.PowerSetpoint_dBm > tx2.PowerSetpoint_dBm) ? tx1.PowerSetpoint_dBm : tx2.PowerSetpoint_dBm;
						result.ConfigurationErrorMessage = String.Format("Transmit power ({0}dBm) plus test port cable loss ({1}dB) is outside the valid range of {2}dBm", errorCreatingPower, state.TestPortCableLosses_dB[txPort], this.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm);
						ConfigurationStatus = result;
						return result;
					}
					else
					{
						// The setpoint is written before the loss only when the new setpoint plus
						// the transceiver's current loss is already in range. For example, with a
						// 46 dBm limit, a current loss of 3 dB, a new setpoint of 45 and a new
						// loss of 0.5: 45 + 3 = 48 is out of range, so the loss is written first
						// and then the setpoint, ending at 45.5.
						if (this.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains((tx1.PowerSetpoint_dBm + this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB)))
						{
							this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm = tx1.PowerSetpoint_dBm;
							this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
						}
						else
						{
							this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
							this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm = tx1.PowerSetpoint_dBm;
						}

						if (this.Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains((tx2.PowerSetpoint_dBm + this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB)))
						{
							this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm = tx2.PowerSetpoint_dBm;
							this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
						}
						else
						{
							this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
							this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm = tx2.PowerSetpoint_dBm;
						}
						

						if (!tx1BandFound)
						{
							var availBands = new StringBuilder();
							foreach (var t in tx1Bands)
								availBands.Append(t.ToString()).Append("kHz, ");
							string bandList = availBands.ToString().TrimEnd(new[] {',', ' '});

							var msg = "The selected Tone 1 frequency {0}kHz does not fall in the available transmitter bands {1}";
							result.ConfigurationErrorMessage = String.Format(msg, tx1.Frequency_kHz, bandList);
						}
						if (!tx2BandFound)
						{
							var availBands = new StringBuilder();
							foreach (var t in tx2Bands)
								availBands.Append(t.ToString()).Append("kHz, ");
							string bandList = availBands.ToString().TrimEnd(new[] {',', ' '});

							var msg = "The selected Tone 2 frequency {0} does not fall in the available transmitter bands {1}";
							result.ConfigurationErrorMessage = String.Format(msg, tx2.Frequency_kHz, bandList);
						}
						if (!tx1BandFound || !tx2BandFound)
						{
							m_sweep = null;
							result.Configured = false;
							ConfigurationStatus = result;
							return result;
						}
						// Tones closer than 200 kHz are rejected. For example, 1930000 and 1930150
						// kHz differ by 150 and fail.
						if (Math.Abs(tx2.Frequency_kHz - tx1.Frequency_kHz) < 200)
						{
							m_sweep = null;
							result.ConfigurationErrorMessage = $"The frequencies of Tone 1 and Tone 2 cannot be within {200}kHz of each other. Please adjust the Tx frequencies";
							result.Configured = false;
							ConfigurationStatus = result;
							return result;
						}
						// Check PIM Products for valid Rx frequencies
						foreach (var pim in state.Products)
						{
							if (pim != null)
							{
								double rxFreq_kHz = pim.GetRxFrequency_kHz(tx1.Frequency_kHz, tx2.Frequency_kHz);

								foreach (var rxBand in Instrument.BPIM.FrontEnd.Configuration.RxBands)
								{
									// Each TryGetValue call assigns rxPort whether or not the key
									// is found. After the loop, rxPort reflects the last lookup,
									// not necessarily the first RxPorts entry.
									if (rxBand.Value.FrequencyRange_kHz.Contains(rxFreq_kHz) && state.RxPorts.TryGetValue(rxBand.Key, out rxPort) && rxBand.Value.Ports.Contains(rxPort))
									{
										if (this.Instrument.BPIM.Transceiver.IsSpurGenerated(tx1.Frequency_kHz, tx2.Frequency_kHz, rxFreq_kHz))
										{
											result.Configured = false;
											result.ConfigurationErrorMessage = String.Format("A Spur is generated at {0}. Please change one of the transmitter frequencies by +/- 100kHz", pim.ToString());
											ConfigurationStatus = result;
											return result;
										}
										pimList.Add(new Measurement(pim, txPort, rxPort, rxBand.Value.Switch));
										break;
									}
								}
							}
						}

						// Even with no usable product, the ports (using the first Rx band's
						// switch) and tone frequencies are applied, but the mode stays
						// unconfigured.
						if (pimList.Count == 0)
						{
							m_sweep = null;
							result.Configured = false;
							result.ConfigurationErrorMessage = "No valid Rx frequencies were generated. Please select new Tx frequencies or other IM Products to generate an IM frequency within the Rx Band";
							ConfigurationStatus = result;
							this.Instrument.BPIM.SetPorts(txPort, rxPort, this.Instrument.BPIM.FrontEnd.Configuration.RxBands.First().Value.Switch);
							this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = tx1.Frequency_kHz;
							this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Frequency_kHz = tx2.Frequency_kHz;
							return result;
						}
						else
						{
							// Every measurement must share the first measurement's Rx port.
							rxPort = pimList[0].RxPort;
							foreach (Measurement sweepSpec in pimList)
							{
								if (sweepSpec.RxPort != rxPort)
								{
									result.Configured = false;
									result.ConfigurationErrorMessage = "Only one receive port can be used at a time. Please ensure all receive bands are set to the same port";
									ConfigurationStatus = result;
									return result;
								}
							}


							if (!state.TestPortCableLosses_dB.TryGetValue(rxPort, out portCableLoss))
								state.TestPortCableLosses_dB[rxPort] = 0;
							// The Rx port loss, defaulted to 0 in the state if missing, is applied
							// to the transceiver.
							this.Instrument.BPIM.Transceiver.RxTestPortCableLoss_dB = state.TestPortCableLosses_dB[rxPort];


							{
								int[] pointIndex = new int[pimList.Count];
								// pimList is non-empty here, so single IM mode means exactly one
								// product.
								m_singleImMode = pimList.Count <= 1;
								if (m_singleImMode)
								{
									m_sweep = null;
									Segment<MeasurementPoint> oldData;
									// Previous data for index 0 is carried over. If the sample
									// count changed, the buffer is resized and writing continues
									// after the old items when they fit. For example, 50 old items
									// with 100 samples resume at slot 50, while 150 old items with
									// 100 samples restart at 0. With an unchanged sample count,
									// the data and write index are kept as they are.
									if (m_data.Points.TryGetValue(0, out oldData))
									{
										if (m_samples != state.Samples)
										{
											data.Points.Add(0, oldData.Resized(state.Samples));
											pointIndex[0] = (oldData.Items.Count < state.Samples) ? oldData.Items.Count : 0;
										}
										else
										{
											data.Points.Add(0,  oldData);
											pointIndex = m_pointIndex;
										}
									}

									// Copy over previous Peak value. If this doesn't exist, operator will not see any PIM reading while the unit sweeps
									MeasurementPoint previousPeak;
									if (m_data.Peak.TryGetValue(pimList[0].Product, out previousPeak))
										data.Peak.Add(pimList[0].Product, previousPeak);

									// The previous peak is kept when one exists; otherwise the
									// product gets a null peak, so the first reading becomes the
									// peak.
									data.Metadata.Add(0, new MeasurementMetadata(MeasurementType.PIM, pimList[0].Product, 0, false, null));
									// Reset the instruments peak measurement for the product
									if (!data.Peak.ContainsKey(pimList[0].Product))
										data.Peak.Add(pimList[0].Product, null);
									m_samples = state.Samples;
									m_pointIndex = pointIndex;

									result.Configured = true;
									ConfigurationStatus = result;

									// In single IM mode, ports, tones and the receiver frequency
									// are set directly, and readings come from PimUpdated rather
									// than the sweeper. Only Factory use subscribes here; other
									// uses subscribe in Trigger.
									this.Instrument.BPIM.SetPorts(pimList[0].Tx1Port, pimList[0].RxPort, pimList[0].RxSwitch);
									this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = tx1.Frequency_kHz;
									this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Frequency_kHz = tx2.Frequency_kHz;

									this.Instrument.BPIM.Transceiver.ReceiverFrequency_kHz = pimList[0].Product.GetRxFrequency_kHz(tx1.Frequency_kHz, tx2.Frequency_kHz);

									OnMeasurement(new MeasurementEventArgs(ModeID, data, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));

									Instrument.BPIM.Transceiver.PimUpdated -= OnPimUpdated;    //just in case we ever try to do these steps multiple times
									if (this.Instrument.Use == Use.Factory)
									{
										Instrument.BPIM.Transceiver.PimUpdated += OnPimUpdated;
									}
									return result;
								}
								else
								{
									// Old data is matched by finding each new measurement in the
									// previous sweep's list, so indices can shift. For example,
									// old [A, B] and new [B] copy m_data.Points[1] into
									// data.Points[0], with its write index.
									if (m_sweep != null)
									{
										for (int i = 0; i < pimList.Count; i++)
										{
											int oldIndex = m_sweep.Measurements.IndexOf(pimList[i]);
											Segment<MeasurementPoint> oldData;
											if (oldIndex >= 0 && m_data.Points.TryGetValue(oldIndex, out oldData))
											{
												if (m_samples != state.Samples)
												{
													data.Points.Add(i, oldData.Resized(state.Samples));
													pointIndex[i] = (oldData.Items.Count < state.Samples) ? oldData.Items.Count : 0;
												}
												else
												{
													data.Points.Add(i, oldData);
													pointIndex[i] = m_pointIndex[oldIndex];
												}
											}
											// Copy over previous Peak value
											// Current selection will always be triggered on by previous measurements
											{
												MeasurementPoint previousPeak;
												if (m_data.Peak.TryGetValue(pimList[i].Product, out previousPeak))
												{
													data.Peak.Add(pimList[i].Product, previousPeak);
												}
											}
										}
									}

									// Every measurement gets metadata at its list index, and a
									// null peak when no previous peak was copied.
									for (int i = 0; i < pimList.Count; i++)
									{
										var product = pimList[i].Product;
										data.Metadata.Add(i, new MeasurementMetadata(MeasurementType.PIM, product, 0, false, null));
										// Reset the instruments peak measurement for the product
										if (!data.Peak.ContainsKey(product))
											data.Peak.Add(product, null);
									}
									m_samples = state.Samples;
									m_pointIndex = pointIndex;
									// The sweep's measurement order defines the product indices
									// that OnSweepResult receives.
									m_sweep = new MultiSweep(tx1.Frequency_kHz, tx2.Frequency_kHz, pimList, (this.Instrument.Use == Use.Factory) ? 100 : 1);
									result.Configured = true;
									ConfigurationStatus = result;

									// Factory use starts sweeping at once. Other uses only set the
									// ports and tones of the first measurement and wait for
									// Trigger.
									if (Instrument.Use == Use.Factory)
									{
										StartSweeping();
									}
									else
									{
										this.Instrument.BPIM.SetPorts(m_sweep.Measurements[0].Tx1Port, m_sweep.Measurements[0].RxPort, m_sweep.Measurements[0].RxSwitch);
										this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = tx1.Frequency_kHz;
										this.Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Frequency_kHz = tx2.Frequency_kHz;
										//don't start the sweep, but send the measurement
									}
								}
							}
						}
					}
			}
			OnMeasurement(new MeasurementEventArgs(ModeID, data, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
			return result;
		}

		/// <summary>
		/// Always refuses in this mode: it posts an error notification and returns false.
		/// </summary>
		public override bool StartDTPCalibration()
		{
			Instrument.NotificationManager.AddNotification(
				new Notification(NotificationType.Error, "DTP Calibration Failed",
					"Unable to perform DTP Calibration", "DTP Calibration cannot be performed while in Time Mode. Switch to RTF Mode first."));
			return false;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Every call site in this class holds m_lock. The method refuses to run when unconfigured,
		/// and does nothing when the sweeper is already running. In single IM mode it only ensures
		/// one PimUpdated subscription. Otherwise it starts m_sweep, and any exception goes to
		/// SweepFailed.
		/// </summary>
		private void StartSweeping()
		{
			if (!ConfigurationStatus.Configured)
			{
				this.Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Invalid Configuration",
							"Unable to perform measurement", ConfigurationStatus.ConfigurationErrorMessage));
				Console.WriteLine("[TimeMode.StartSweeping] Cannot start sweeping. Mode is not correctly configured.");
				return;
			}
			if (this.Instrument.BPIM.Transceiver.Sweeper.Running == true)
			{
				Console.WriteLine("[TimeMode.StartSweeping] Cannot start sweeping. Sweeper is already running");
				return;
			}

			if (m_singleImMode)
			{
				Instrument.BPIM.Transceiver.PimUpdated -= OnPimUpdated;
				Instrument.BPIM.Transceiver.PimUpdated += OnPimUpdated;
				Console.WriteLine("[TimeMode.StartSweeping] Single IM Mode. Adding OnPimUpdated event");
				return;
			}

			// Start sweeping
			try
			{
				Instrument.BPIM.Transceiver.Sweeper.StartSweep(m_sweep);
				Paused = false;
			}
			catch (Exception e)
			{
				SweepFailed(e);
			}
		}

		/// <summary>
		/// Also unsubscribes PimUpdated, so single-product readings stop as well as sweeps.
		/// </summary>
		private void StopSweeping()
		{
			Instrument.BPIM.Transceiver.Sweeper.StopSweep();
			Instrument.BPIM.Transceiver.PimUpdated -= OnPimUpdated;
		}

		/// <summary>
		/// Ignores results that are not multi-sweep results, results that arrive in single IM mode,
		/// and results whose sweep number is not the sweeper's current one. Exceptions reported by
		/// the sweep go to SweepFailed.
		/// </summary>
		private void OnSweepResult(object sender, SweepEventArgs e)
		{
			var args = e as MultiSweepEventArgs;
			if (args == null)
				return;

			if (args.Exception != null)
			{
				SweepFailed(args.Exception);
				return;
			}

			try
			{
				MeasurementData data = new MeasurementData(false);

				lock (m_lock)
				{
					if (m_singleImMode)
						return;
					if (args.SweepNumber != Instrument.BPIM.Transceiver.Sweeper.SweepNumber)
						return;
					// Determine measurement time
					int tickCount = Environment.TickCount;
					if (m_startTime_ms == null)
						m_startTime_ms = tickCount;
					// Time is measured from the first point after the last Reset. For example, a
					// start tick of 1000 and a current tick of 3500 give 2.5 s.
					double time_s = (tickCount - m_startTime_ms.Value) / 1000.0;

					int productIndex = args.ProductIndex;

					// Store point and metadata
					m_data.Points.TryGetValue(productIndex, out var oldData);
					// The head stays 0 until the buffer holds m_samples items, then advances one
					// slot per point. For example, with 100 samples, head 99 moves to 0.
					int head = (oldData != null && oldData.Items.Count == m_samples) ? (oldData.Head + 1) % m_samples : 0;

					Dictionary<TransmitterID, MeasurementPoint.TxData> txData = new Dictionary<TransmitterID, MeasurementPoint.TxData>();
					foreach (TransmitterID t in Enum.GetValues(typeof(TransmitterID)))
					{
						txData[t] = new MeasurementPoint.TxData(Instrument.BPIM.Transceiver.Tx[t].On,
							args.TxFrequency_kHz[t],
							args.TxPower_dBm[t],
							Instrument.BPIM.Transceiver.Tx[t].Temperature_degC);
					}
					MeasurementPoint point = new MeasurementPoint(time_s, Math.Round(args.RxPower_dBm, 2), txData);

					// Only the new point is sent, tagged with its write slot and the ring head.
					data.Points[productIndex] = new Segment<MeasurementPoint>(point, m_pointIndex[productIndex], head);

					// Update peak for product
					var prod = m_data.Metadata[productIndex].Product;
					// The peak is replaced only when the new value exceeds the stored one or none
					// exists. Lead always carries the latest point.
					if (m_data.Peak[prod] == null || point.Y > m_data.Peak[prod].Y)
						data.Peak[prod] = point;
					data.Lead[prod] = point;
					// The write slot wraps modulo m_samples. For example, slot 99 of 100 moves to
					// 0.
					m_pointIndex[productIndex] = (m_pointIndex[productIndex] + 1) % m_samples;

					// At the end of a sweep, Factory use starts the next one; other uses mark the
					// data Finished.
					if (args.Finished)
					{
						if (Instrument.Use == Use.Factory)
							StartSweeping();
						else
							data.Finished = true;
					}
				}
				OnMeasurement(new MeasurementEventArgs(ModeID, data, args.SweepNumber, null));
			}
			catch (ConnectionException ex)
			{
				SweepFailed(ex);
			}
		}

		/// <summary>
		/// Switches the transmitters off, ignoring a ConnectionException from doing so, then posts
		/// an error notification. The notification detail is the inner exception's message, or
		/// empty when there is none. Only non-Factory use also sends a Finished data set carrying
		/// the exception.
		/// </summary>
		private void SweepFailed(Exception ex)
		{
			try
			{
				SetTxOff();
			}
			catch (ConnectionException)
			{
				// left intentionally blank
			}

			if (Instrument.Use != Use.Factory)
			{
				var data = new MeasurementData(false);
				// Let the production test computer know the sweep is finished
				data.Finished = true;
				OnMeasurement(new MeasurementEventArgs(ModeID, data, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, ex));
			}
			string errorMessage = (ex.InnerException == null) ? "" : ex.InnerException.Message;
			Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Measurement Failed",
				ex.Message, errorMessage));
		}

		/// <summary>
		/// Handles one reading in single IM mode, using index 0 for the product. Tx power is the
		/// measured value when available, otherwise the setpoint, rounded to 2 decimals.
		/// Frequencies come from the state rather than the transceiver. In Production use the
		/// handler unsubscribes itself and marks the data Finished, so each Trigger yields one
		/// point.
		/// </summary>
		private void OnPimUpdated(object sender, EventArgs<double> e)
		{
			if (e == null || !ConfigurationStatus.Configured || !m_singleImMode)
				return;

			double value = e.Value;
			MeasurementData data = new MeasurementData(false);
			lock (m_lock)
			{
				BPIMState state = this.Instrument.Use == Use.Factory ? this.Instrument.State : this.Instrument.ProductionState;
				// Determine measurement time
				int tickCount = Environment.TickCount;
				if (m_startTime_ms == null)
					m_startTime_ms = tickCount;
				double time_s = (tickCount - m_startTime_ms.Value) / 1000.0;

				// Store point and metadata
				m_data.Points.TryGetValue(0, out var oldData);
				int head = (oldData != null && oldData.Items.Count == m_samples) ? (oldData.Head + 1) % m_samples : 0;

				Dictionary<TransmitterID, MeasurementPoint.TxData> txData = new Dictionary<TransmitterID, MeasurementPoint.TxData>();
				double powerdBm;
				foreach (TransmitterID t in Enum.GetValues(typeof(TransmitterID)))
				{
					powerdBm = Instrument.BPIM.Transceiver.Tx[t].Power_dBm == null ? Instrument.BPIM.Transceiver.Tx[t].PowerSetpoint_dBm : Instrument.BPIM.Transceiver.Tx[t].Power_dBm.Value;
					powerdBm = Math.Round(powerdBm, 2);
					txData[t] = new MeasurementPoint.TxData(Instrument.BPIM.Transceiver.Tx[t].On,
						state.Tx[t].Frequency_kHz,
						powerdBm,
						Instrument.BPIM.Transceiver.Tx[t].Temperature_degC);
				}

				MeasurementPoint point = new MeasurementPoint(time_s, Math.Round(value, 2), txData);
				
				data.Points[0] = new Segment<MeasurementPoint>(point, m_pointIndex[0], head);

				// Update peak for product
				var prod = m_data.Metadata[0].Product;
				if (m_data.Peak[prod] == null || point.Y > m_data.Peak[prod].Y)
					data.Peak[prod] = point;
				data.Lead[prod] = point;
				m_pointIndex[0] = (m_pointIndex[0] + 1) % m_samples;
				if (this.Instrument.Use == Use.Production)
				{
					Instrument.BPIM.Transceiver.PimUpdated -= OnPimUpdated;
					data.Finished = true;
				}

			}
			OnMeasurement(new MeasurementEventArgs(ModeID, data, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));

		}
		#endregion

		#region Instance Fields
		private object m_lock = new object();
		/// <summary>
		/// Null in single IM mode and after failed configurations. Otherwise its Measurements order
		/// matches the indices of m_data.Points.
		/// </summary>
		private MultiSweep m_sweep = null;
		/// <summary>
		/// The tick count of the first point since the last Reset; null makes the next point time
		/// 0.
		/// </summary>
		private int? m_startTime_ms = null;
		/// <summary>
		/// The next write slot per measurement index, each wrapping at m_samples.
		/// </summary>
		private int[] m_pointIndex = null;
		/// <summary>
		/// The sample count from the last successful Configure. A change triggers resizing of the
		/// carried-over data.
		/// </summary>
		private int m_samples = 0;
		/// <summary>
		/// Transmitter On states saved by PauseMeasurements for ResumeMeasurements.
		/// </summary>
		private bool m_tx1On = false;
		private bool m_tx2On = false;
		/// <summary>
		/// True when exactly one product is measured through PimUpdated instead of the sweeper.
		/// </summary>
		private bool m_singleImMode = false;
		/// <summary>
		/// True only while Activate runs a state reset after a failed Configure.
		/// </summary>
		private bool m_resettingState = false;
		#endregion
	}
}
