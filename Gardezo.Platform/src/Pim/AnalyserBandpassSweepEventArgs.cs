/*
 * Reports one analyser bandpass sweep reading, or an exception for the sweep; both constructors
 * pass their arguments unchanged to RxSweepEventArgs.
 */
using System;

namespace Gardezo.Platform.Pim
{
	public class AnalyserBandpassSweepEventArgs : RxSweepEventArgs
	{
		public AnalyserBandpassSweepEventArgs(int sweepNumber, double progress, bool finished,
		  double rxFreq_kHz, double rxPower_dBm, double rxRawPower)
			: base(sweepNumber, progress, finished, rxFreq_kHz, rxPower_dBm, rxRawPower)
		{
		}

		public AnalyserBandpassSweepEventArgs(int sweepNumber, Exception exception)
			: base(sweepNumber, exception)
		{
		}
	}
}
