/*
 * Converts a Configuration into a flat Transceiver description and finds the Rx band nearest a
 * frequency. ToTransceiver walks every Rx band of every transceiver and gathers the Rx ports of
 * port configurations that allow that band and route both transmitters to the Rx port. It then
 * adds an Rx and a Tx entry under the band name. The two NearestRxBandName overloads score each
 * candidate band by its distance to the frequency and keep the best. One searches all
 * transceivers; the other searches only the bands one port configuration lists.
 */
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.IpaCommon
{
	public static class ConfigurationExtensions
	{
		public static Transceiver ToTransceiver(this Configuration configuration)
		{
			var t = new Transceiver
			{
				RxBands = new Dictionary<string, Transceiver.RxBand>(),
				TxBands = new Dictionary<string, Transceiver.TxBand>()
			};

			foreach (var tr in configuration.Transceivers)
				foreach (var bandName in tr.Value.Rx.Bands.Keys)
				{
					var ports = configuration.PortConfigurations.Values
						.Where(pc => pc.Transceiver == tr.Key && pc.BandNames.Contains(bandName))
						.Where(pc => pc.Tx[TransmitterID.Tx1] == pc.Rx && pc.Tx[TransmitterID.Tx2] == pc.Rx)
						.Select(pc => pc.Rx)
						.ToList();
					// Band names act as keys across all transceivers, so Dictionary.Add throws if
					// two transceivers share a band name. The Rx and Tx entries hold the same
					// ports list instance.
					t.RxBands.Add(bandName, new Transceiver.RxBand
					{
						FrequencyRange_kHz = tr.Value.Rx.Bands[bandName].FrequencyBand_kHz,
						Ports = ports
					});

					t.TxBands.Add(bandName, new Transceiver.TxBand
					{
						FrequencyRange1_kHz = tr.Value.Tx[TransmitterID.Tx1].Bands[bandName].FrequencyBand_kHz,
						FrequencyRange2_kHz = tr.Value.Tx[TransmitterID.Tx2].Bands[bandName].FrequencyBand_kHz,
						Ports = ports
					});
				}

			return t;
		}

		/// <summary>
		/// Returns the name of the Rx band that is closest to a given frequency.
		/// </summary>
		public static string NearestRxBandName(this Configuration configuration, double rxFrequency_kHz)
		{
			string rxBandName = null;
			var minError = double.MaxValue;
			foreach (var tr in configuration.Transceivers.Values)
			{
				var bands = tr.Rx.Bands;
				foreach (var band in bands.Keys)
				{
					// The error is the distance between the frequency and the value
					// GetClosestValueInRange returns for the band's range. The strict < lets the
					// first band reaching the lowest error win ties, and the result stays null
					// when no transceiver has Rx bands.
					var error = Math.Abs(rxFrequency_kHz - bands[band].FrequencyBand_kHz.GetClosestValueInRange(rxFrequency_kHz));
					if (error < minError)
					{
						minError = error;
						rxBandName = band;
					}
				}
			}

			return rxBandName;
		}

		/// <summary>
		/// Returns the name of the Rx band that is closest to a given frequency and allowed by a given port configuration.
		/// </summary>
		public static string NearestRxBandName(this Configuration configuration, int portConfigurationId, double rxFrequency_kHz)
		{
			var portConfiguration = configuration.PortConfigurations[portConfigurationId];
			// Every name in the port configuration's BandNames must be a key of this transceiver's
			// Rx bands, or the lookup at the band loop throws; an empty BandNames list yields
			// null.
			var bands = configuration.Transceivers[portConfiguration.Transceiver].Rx.Bands;
			string rxBandName = null;
			var minError = double.MaxValue;
			foreach (var band in portConfiguration.BandNames)
			{
				var error = Math.Abs(rxFrequency_kHz - bands[band].FrequencyBand_kHz.GetClosestValueInRange(rxFrequency_kHz));
				if (error < minError)
				{
					minError = error;
					rxBandName = band;
				}
			}

			return rxBandName;
		}
	}
}
