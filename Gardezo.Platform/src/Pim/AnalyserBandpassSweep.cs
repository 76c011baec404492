/*
 * Describes a sweep around the Rx frequency that the measurement's product derives from two Tx
 * frequencies. The sweep covers span_kHz in steps of step_kHz at one Tx power.
 */
using System;

namespace Gardezo.Platform.Pim
{
	public class AnalyserBandpassSweep : Sweep
	{
		public AnalyserBandpassSweep(Measurement measurement, double tx1Frequency_kHz, double tx2Frequency_kHz,
		  double txPower_dBm, double span_kHz, double step_kHz)
			: base()
		{
			Measurement = measurement;
			Tx1Frequency_kHz = tx1Frequency_kHz;
			Tx2Frequency_kHz = tx2Frequency_kHz;
			TxPower_dBm = txPower_dBm;
			Span_kHz = span_kHz;
			Step_kHz = step_kHz;

			// measurement must not be null, since its Product supplies the Rx frequency that the
			// range below is built around.
			RxFrequency_kHz = measurement.Product.GetRxFrequency_kHz(tx1Frequency_kHz, tx2Frequency_kHz);
			// The span is split evenly about the Rx frequency: Rx 1,800,000 kHz with span 200 kHz
			// gives 1,799,900 to 1,800,100 kHz.
			Range_kHz = new Range(RxFrequency_kHz - span_kHz / 2, RxFrequency_kHz + span_kHz / 2);
		}

		public Measurement Measurement { get; }

		public double Tx1Frequency_kHz { get; }

		public double Tx2Frequency_kHz { get; }

		public double TxPower_dBm { get; }

		public double Span_kHz { get; }

		public override double Step_kHz { get; }

		public double RxFrequency_kHz { get; }

		public override Range Range_kHz { get; }

		public override string ToString() =>
			$"AnalyserBandpassSweep(" +
			$"Measurement:{Measurement}, " +
			$"Tx1Frequency_kHz:{Tx1Frequency_kHz}, " +
			$"Tx2Frequency_kHz:{Tx2Frequency_kHz}, " +
			$"TxPower_dBm:{TxPower_dBm}, " +
			$"RxFrequency_kHz:{RxFrequency_kHz}, " +
			$"Span_kHz:{Span_kHz}, " +
			$"Step_kHz:{Step_kHz}, " +
			$"Range_kHz:{Range_kHz})";
	}
}
