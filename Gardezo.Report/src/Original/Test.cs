/*
 * Describes one test: its thresholds, its tone and receive frequencies in kHz, and the list of
 * results it owns. Both constructors start with an empty Results list. A null RLThreshold_dB
 * removes the threshold column from the report's parameters table.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gardezo.Report.Original
{
	[Serializable]
	public class Test
	{
		public Test()
		{
			Results = new List<Result>();
		}

		public Test(double? rlThreshold_dB, double pimThreshold_dBm, double tx1Frequency_kHz, double tx2Frequency_kHz, double rxFrequency_kHz, int product)
			: this()
		{
			RLThreshold_dB = rlThreshold_dB;
			PIMThreshold_dBm = pimThreshold_dBm;
			Tx1Frequency_kHz = tx1Frequency_kHz;
			Tx2Frequency_kHz = tx2Frequency_kHz;
			RxFrequency_kHz = rxFrequency_kHz;
			Product = product;
		}

		[XmlElement("RLthreshold")]
		public double? RLThreshold_dB { get; set; }

		[XmlElement("PIMThreshold")]
		public double PIMThreshold_dBm { get; set; }

		public string PIMUnits { get; set; }

		public double Tx1Frequency_kHz { get; set; }
		public double Tx2Frequency_kHz { get; set; }
		public double RxFrequency_kHz { get; set; }
		public int Product { get; set; }
		public List<Result> Results { get; set; }
	}
}
