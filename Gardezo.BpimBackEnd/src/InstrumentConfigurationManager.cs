using Gardezo.BpimCommon;
using Gardezo.BpimCore;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.IqaCore;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.BpimBackEnd;

/// <summary>
/// Static manager class to manager instrument configuration objects representing unique instruments based on BPIM version, Frontend and Transceiver serial number
/// </summary>
public static class InstrumentConfigurationManager
{
	#region Public methods

	// ---------------------------------------------------------------------
	// Instrument configuration API
	// ---------------------------------------------------------------------

	/// <summary>
	/// Generate a new InstrumentConfiguration object for an instrument based on the specified description and BPIM configuration
	/// </summary>
	/// <param name="instrumentName">Name for this instrument configuration</param>
	/// <param name="instrumentType">InstrumentType of new configuration</param>
	/// <param name="bpim">BPIM to be used as basis for configuration</param>
	/// <param name="includeBands">Optional flag indicates if band configurations are to be included or not.    True if band configurations to be included</param>
	/// <returns>New InstrumentConfiguration object</returns>
	public static InstrumentConfiguration GenerateInstrumentConfiguration(string instrumentName, InstrumentType instrumentType, Bpim bpim, bool includeBands = false)
	{
		// A full instrument's serial number joins the front-end and transceiver serials with a
		// comma; any other type uses only the transceiver serial.
		InstrumentConfiguration configuration = new()
		{
			Model = bpim.Model,
			Name = instrumentName,
			SerialNumber = instrumentType == InstrumentType.Full ? bpim.FrontEnd.SerialNumber + "," + bpim.Transceiver.SerialNumber : bpim.Transceiver.SerialNumber,
			InstrumentType = instrumentType,
			ForwardPimSupported = bpim.FrontEnd.Configuration.ForwardPimSupported,
			Modules = new()
			{
				["Transceiver"] = new()
				{
					Model = bpim.Transceiver.Configuration.Model,
					BuildStandard = bpim.Transceiver.Configuration.BuildStandard,
					SerialNumber = bpim.Transceiver.Calibration.SerialNumber,
					CalDate = bpim.Transceiver.Calibration.CalDate,
					CalDueDate = bpim.Transceiver.Calibration.DueDate
				},
				["FrontEnd"] = new()
				{
					Model = bpim.FrontEnd.Configuration.Model,
					BuildStandard = bpim.FrontEnd.Configuration.BuildStandard,
					SerialNumber = bpim.FrontEnd.Calibration.SerialNumber,
					CalDate = bpim.FrontEnd.Calibration.CalDate,
					CalDueDate = bpim.FrontEnd.Calibration.DueDate
				}
			},
			Rtf = new ()
		};

		// Setup Rtf information (if present)
		if(bpim.Transceiver.Configuration.RTF.Keys.Count > 0 && !string.IsNullOrWhiteSpace(bpim.Transceiver.RangerModel) && bpim.Transceiver.Configuration.RTF.ContainsKey(bpim.Transceiver.RangerModel))
		{
			// The tuning filter data is filled in only when the transceiver's ranger model has an
			// entry in its RTF table.
			configuration.Rtf.ModelNumber = bpim.Transceiver.RangerModel;
			configuration.Rtf.SerialNumber = bpim.Transceiver.LinkedRtfSerial;
			// Each product name is turned into a Product through Product.ByName.
			configuration.Rtf.Products = bpim.Transceiver.Configuration.RTF[configuration.Rtf.ModelNumber].Products.Select(p => Product.ByName(p)).ToList();
			// Get configured Return Loss Frequency Range based on high/low band
			configuration.Rtf.ReturnLossFrequencyRange_kHz = bpim.Transceiver.Configuration.RTF[configuration.Rtf.ModelNumber].DTPTxHighBand
				? new Range(bpim.Transceiver.Configuration.Tx.HighBand_kHz[TransmitterID.Tx1].Start, bpim.Transceiver.Configuration.Tx.HighBand_kHz[TransmitterID.Tx2].End)
				: new Range(bpim.Transceiver.Configuration.Tx.LowBand_kHz[TransmitterID.Tx1].Start, bpim.Transceiver.Configuration.Tx.LowBand_kHz[TransmitterID.Tx2].End);
			// Tx1 and Tx2 take their own ranges from whichever band (high or low) the RTF entry
			// selects.
			configuration.Rtf.Tx1FrequencyRange_kHz = bpim.Transceiver.Configuration.RTF[configuration.Rtf.ModelNumber].DTPTxHighBand
				? new Range(bpim.Transceiver.Configuration.Tx.HighBand_kHz[TransmitterID.Tx1].Start, bpim.Transceiver.Configuration.Tx.HighBand_kHz[TransmitterID.Tx1].End)
				: new Range(bpim.Transceiver.Configuration.Tx.LowBand_kHz[TransmitterID.Tx1].Start, bpim.Transceiver.Configuration.Tx.LowBand_kHz[TransmitterID.Tx1].End);
			configuration.Rtf.Tx2FrequencyRange_kHz = bpim.Transceiver.Configuration.RTF[configuration.Rtf.ModelNumber].DTPTxHighBand
				? new Range(bpim.Transceiver.Configuration.Tx.HighBand_kHz[TransmitterID.Tx2].Start, bpim.Transceiver.Configuration.Tx.HighBand_kHz[TransmitterID.Tx2].End)
				: new Range(bpim.Transceiver.Configuration.Tx.LowBand_kHz[TransmitterID.Tx2].Start, bpim.Transceiver.Configuration.Tx.LowBand_kHz[TransmitterID.Tx2].End);
		}

		// Build measurement bands based on frontend and transceiver configurations
		if(includeBands)
		{
			// Bands is only built when requested and stays unset otherwise.
			configuration.Bands = [];
			// Setup Tx/Stimulus bands
			FrontEndConfiguration frontEndConfiguration = bpim.FrontEnd.Configuration;
			TransceiverConfiguration transceiverConfiguration = bpim.Transceiver.Configuration;
			// Multipliers to be applied to step size to configured step multipliers
			double[] stepMultipliers = [1,2,5,10,20];
			foreach (KeyValuePair<string, FrontEndConfiguration.TxBand> txBand in frontEndConfiguration.TxBands)
			{
				double minimumStepSize_kHz = 0;
				// Create band data
				InstrumentConfiguration.StimulusData stimulus = new();
				// Copy the ports supported by this band
				stimulus.Ports = [.. txBand.Value.Ports];
				// Setup power and frequency data for each Tx port
				stimulus.Tx = [];
				// Each transmitter listed for the band gets its own power and frequency entry,
				// keyed by the transmitter ID's name.
				foreach (KeyValuePair<TransmitterID, Range> kvPair in txBand.Value.FrequencyRange_kHz)
				{
					InstrumentConfiguration.TxData txData = new()
					{
						FrequencyBand_kHz = kvPair.Value.Copy(),
						FrequencyStep_kHz = transceiverConfiguration.TxFreqStep_kHz
					};
					// The band keeps the largest transmitter step seen, so the sweep steps below
					// are multiples of that step.
					if(txData.FrequencyStep_kHz > minimumStepSize_kHz)
					{
						minimumStepSize_kHz = txData.FrequencyStep_kHz;
					}
					txData.PowerStep_dB = transceiverConfiguration.TxPowerStep_dB;
					// Setup power range based on front end settings
					if(frontEndConfiguration.TxPowerRange_dBm != null)
					{
						// A power range set on the front end takes precedence over the
						// transceiver's own range.
						txData.PowerRange_dBm = frontEndConfiguration.TxPowerRange_dBm.Copy();
					}
					else
					{
						txData.PowerRange_dBm = transceiverConfiguration.Tx.PowerRange_dBm.Copy();
					}
					// Restrict range based on transceiver calibration
					if (bpim.Transceiver.Calibration != null)
					{
						// Use the calibration data of the first port of the band
						Range calibratedPowerRange_dBm = bpim.Transceiver.Calibration.Port[txBand.Value.Ports.FirstOrDefault()].Tx[kvPair.Key].CalibratedRange;
						// The band's power range is cut to the part the transceiver is calibrated
						// for, e.g. a configured 10..46 dBm and a calibrated 20..43 dBm give
						// 20..43 dBm; the result is wrapped in a new Range.
						txData.PowerRange_dBm = new Range(txData.PowerRange_dBm.Intersect(calibratedPowerRange_dBm));
					}
					// Add data to Tx dictionary
					stimulus.Tx.Add(kvPair.Key.ToString(), txData);
				}
				// Configure step sizes
				if (minimumStepSize_kHz <= 0)
				{
					// With no transmitters in the band, or a step of zero or less, a 200 kHz base
					// step is used, giving sweep steps of 200, 400, 1000, 2000 and 4000 kHz.
					minimumStepSize_kHz = 200;
				}
				stimulus.SweepSteps_kHz = new double[stepMultipliers.Length];
				for (int i = 0; i < stepMultipliers.Length; i++)
				{
					// Each sweep step is the base step times one multiplier, e.g. a 100 kHz base
					// gives 100, 200, 500, 1000 and 2000 kHz.
					stimulus.SweepSteps_kHz[i] = minimumStepSize_kHz * stepMultipliers[i];
				}
				// Add throws if the band name is already in the dictionary, so Tx band names have
				// to be unique.
				configuration.Bands.Add(txBand.Key, new()
				{
					Stimulus = stimulus,
					Response = new() // Just an empty one for now - will fill in next step
				});
			}

			// Setup Rx/Response Bands
			foreach (KeyValuePair<string, FrontEndConfiguration.RxBand> pair in frontEndConfiguration.RxBands)
			{
				// Create band data
				InstrumentConfiguration.ResponseData response = new();
				// Setup Rx data
				response.Ports = [.. pair.Value.Ports];
				// The range is copied so later changes to the configuration do not reach back into
				// the front-end settings.
				response.FrequencyRange_kHz = pair.Value.FrequencyRange_kHz.Copy();
				response.SweepSteps_kHz = new double[stepMultipliers.Length];
				for (int i = 0; i < stepMultipliers.Length; i++)
				{
					// Receive sweep steps come from the synthesiser resolution, not from the
					// transmit step.
					response.SweepSteps_kHz[i] = transceiverConfiguration.Synth.FrequencyResolution_kHz * stepMultipliers[i];
				}
				response.Rx = new();
				// The Rx products are the front end's product list itself, not a copy.
				response.Rx.Products = frontEndConfiguration.Products;
				// Tx Band should already configured - see if we can find a band by the same key (name)
				if(configuration.Bands.TryGetValue(pair.Key, out InstrumentConfiguration.BandData band))
				{
					// Found a band - just attach response data
					band.Response = response;
				}
				else // Have to create a new band data and add
				{
					// An Rx band with no matching Tx band is still added, with an empty stimulus.
					configuration.Bands.Add(pair.Key,
						new()
						{
							Stimulus = new(),
							Response = response
						});
				}


			}
		}
		// Bands come in the order the Tx bands are enumerated, followed by any Rx-only bands.
		return configuration;
	}

	#endregion
}
